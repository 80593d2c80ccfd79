using System.Linq; using System.Windows; using System.Windows.Controls;
namespace ShadowBoardDesigner;
/// <summary>
/// Modal picker over recovery candidates; Selected stays null unless a restorable entry is
/// confirmed, so a false or null dialog result means start without restoring.
/// </summary>
sealed class RecoverySelectionWindow : Window {
    internal Services.RecoveryCatalog.Candidate? Selected { get; private set; }
    internal RecoverySelectionWindow(Services.RecoveryCatalog.Candidate[] candidates) {
        Title = "Board IT · Sicherung zur Wiederherstellung wählen"; Width = 940; Height = 470;
        MinWidth = 640; MinHeight = 330; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        DockPanel root = new() { Margin = new(16) }; Content = root;
        TextBlock intro = new() { Text = "Mehrere Sicherungen gefunden. Welchen Stand möchtest du wiederherstellen?", TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12) };
        DockPanel.SetDock(intro, Dock.Top); root.Children.Add(intro);
        StackPanel bottom = new(); DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        TextBlock details = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 10) }; bottom.Children.Add(details);
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right }; bottom.Children.Add(buttons);
        var restore = new Button { Content = "Wiederherstellen", IsDefault = true, Padding = new(14, 6, 14, 6), Margin = new(4) };
        var cancel = new Button { Content = "Ohne Wiederherstellung starten", IsCancel = true, Padding = new(14, 6, 14, 6), Margin = new(4) };
        buttons.Children.Add(restore); buttons.Children.Add(cancel);
        GridView view = new(); view.Columns.Add(new GridViewColumn { Header = "Boardname", Width = 210, DisplayMemberBinding = new System.Windows.Data.Binding("Board") }); view.Columns.Add(new GridViewColumn { Header = "Gespeichert", Width = 155, DisplayMemberBinding = new System.Windows.Data.Binding("Saved") });
        view.Columns.Add(new GridViewColumn { Header = "Sicherung", Width = 150, DisplayMemberBinding = new System.Windows.Data.Binding("Kind") }); view.Columns.Add(new GridViewColumn { Header = "Dateipfad", Width = 550, DisplayMemberBinding = new System.Windows.Data.Binding("Path") });
        ListView list = new() { ItemsSource = candidates, View = view, SelectionMode = System.Windows.Controls.SelectionMode.Single }; root.Children.Add(list);
        // Restore is enabled only for a candidate whose CanRestore is true; clearing the selection
        // disables it and shows the hint text instead of details.
        list.SelectionChanged += (_, _) => { var item = list.SelectedItem as Services.RecoveryCatalog.Candidate; restore.IsEnabled = item?.CanRestore == true; details.Text = item?.Details ?? "Wähle eine Sicherung aus. Abbrechen lässt alle Sicherungen erhalten."; };
        void Restore() {
            // Re-checked here because double-click and the default button both reach this path,
            // even when the selection cannot be restored.
            if (list.SelectedItem is not Services.RecoveryCatalog.Candidate item || !item.CanRestore) return;
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            Selected = item; DialogResult = true;
        }
        restore.Click += (_, _) => Restore();
        list.MouseDoubleClick += (_, args) => {
            DependencyObject? dependencyObject = args.OriginalSource as DependencyObject;
            // Maps the clicked element back to its row so a double-click on the header or empty
            // space never triggers a restore.
            var item = dependencyObject == null ? null : ItemsControl.ContainerFromElement(list, dependencyObject);
            if (item is System.Windows.Controls.ListViewItem) {
                Restore();
            }
        };
        // Preselects the first restorable backup, else the first entry; this also fires
        // SelectionChanged so the button state and details start out correct. With no candidates
        // nothing is selected.
        list.SelectedItem = candidates.FirstOrDefault(candidate => candidate.CanRestore) ?? candidates.FirstOrDefault();
    }
}
