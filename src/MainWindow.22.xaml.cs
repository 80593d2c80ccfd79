using System.Windows;

namespace ShadowBoardDesigner
{
    public partial class MainWindow : Window
    {
    }
}
