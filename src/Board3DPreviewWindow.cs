using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;
namespace ShadowBoardDesigner {

    /// <summary>3D preview of the selected board with a movable WPF camera.</summary>
    internal sealed class Board3DPreviewWindow : Window
    {
        private readonly Viewport3D _view = new();
        private readonly TextBlock _status = new() { Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap };
        private readonly ProgressBar _progress = new() { Height = 3, IsIndeterminate = true };
        private readonly CancellationTokenSource _cancel = new();
        private readonly PerspectiveCamera _camera = new() { FieldOfView = 45, UpDirection = new Vector3D(0, 0, 1) };
        private Services.Board3DGeometry.Preview? _preview;
        private Point? _drag;
        private double _yaw = -45, _elevation = 55, _zoom = 1;

        internal Board3DPreviewWindow(MainWindowViewModel model)
        {
            Title = "Board IT – 3D-Vorschau";
            Width = 1100; Height = 780; MinWidth = 640; MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.WhiteSmoke;
            var root = new DockPanel();
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8) };
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);
            Button(bar, "Schrägansicht", () => { _yaw = -45; _elevation = 55; _zoom = 1; UpdateCamera(); });
            // 89.9 rather than 90 for the same reason as the clamp on drag elevation.
            Button(bar, "Draufsicht", () => { _yaw = -90; _elevation = 89.9; _zoom = 1; UpdateCamera(); });
            Button(bar, "Seitenansicht", () => { _yaw = -90; _elevation = 3; _zoom = 1; UpdateCamera(); });
            Button(bar, "Einpassen", () => { _zoom = 1; UpdateCamera(); });
            Button(bar, "Zurück zur Bearbeitung", Close);
            var bottom = new StackPanel(); bottom.Children.Add(_progress); bottom.Children.Add(_status);
            DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
            var surface = new Border { Background = new SolidColorBrush(Color.FromRgb(222, 229, 233)), Child = _view };
            root.Children.Add(surface);
            Content = root;
            _view.Camera = _camera;
            _view.SizeChanged += (_, _) => UpdateCamera();
            // Capturing the mouse keeps drag rotation working when the pointer leaves the surface.
            surface.MouseLeftButtonDown += (_, e) => { _drag = e.GetPosition(surface); surface.CaptureMouse(); e.Handled = true; };
            surface.MouseMove += (_, e) =>
            {
                if (_drag is not { } start || e.LeftButton != MouseButtonState.Pressed)
                    return;
                var p = e.GetPosition(surface);
                _yaw += (p.X - start.X) * 0.35;
                // Elevation stays below 90° because at 90° the look direction would be parallel to
                // the up direction (0,0,1), and the camera orientation becomes undefined.
                _elevation = Math.Clamp(_elevation + (p.Y - start.Y) * 0.35, -85, 89.9);
                _drag = p;
                UpdateCamera();
            };
            surface.MouseLeftButtonUp += (_, _) => { _drag = null; surface.ReleaseMouseCapture(); };
            // If capture is lost (for example, by a focus change), the drag ends so later moves do
            // not rotate.
            surface.LostMouseCapture += (_, _) => _drag = null;
            surface.MouseWheel += (_, e) =>
            {
                // One wheel notch (Delta 120) scales the zoom by 1.15. Scrolling forward divides
                // it and so moves closer. The zoom is kept between 0.2 and 6.
                _zoom = Math.Clamp(_zoom * Math.Pow(1.15, -e.Delta / 120.0), 0.2, 6);
                UpdateCamera();
                e.Handled = true;
            };
            Loaded += async (_, _) => await LoadAsync(model);
            // Stops a preview calculation that is still running when the window closes.
            Closed += (_, _) => _cancel.Cancel();

            static void Button(Panel panel, string title, Action action)
            {
                var button = new System.Windows.Controls.Button { Content = title, Margin = new Thickness(3), Padding = new Thickness(10, 6, 10, 6) };
                button.Click += (_, _) => action();
                panel.Children.Add(button);
            }
        }

        private async Task LoadAsync(MainWindowViewModel model)
        {
            _status.Text = "3D-Vorschau wird berechnet …";
            using var activity = OperationActivity.Current.Begin("3D-Vorschau berechnen …");
            try
            {
                var preview = await model.Prepare3DPreview(_cancel.Token);
                // The window may have closed while awaiting. In that case nothing is added to the
                // view.
                if (_cancel.IsCancellationRequested) return;
                _preview = preview;
                var model3d = new Model3DGroup();
                model3d.Children.Add(new AmbientLight(Color.FromRgb(100, 100, 100)));
                model3d.Children.Add(new DirectionalLight(Colors.White, new Vector3D(-1, 1, -2)));
                model3d.Children.Add(new DirectionalLight(Color.FromRgb(110, 110, 110), new Vector3D(1, -1, 1)));
                model3d.Children.Add(preview.Model);
                _view.Children.Add(new ModelVisual3D { Content = model3d });
                UpdateCamera();
                _status.Text = $"{model.SelectedBoard?.Name} · {preview.Width:0.#} × {preview.Height:0.#} × {preview.Thickness:0.#} mm · Schwarze Deckfläche und Boardfarbe\n" +
                               "Linke Maustaste halten: drehen · Mausrad: zoomen · Taschen entsprechen den eingestellten Frästiefen." +
                               (preview.Unassigned > 0 ? $"\n{preview.Unassigned} Kontur(en) ohne Frästiefe werden noch nicht als Tasche dargestellt." : "");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or COMException)
            {
                // After closing, errors are not shown in the window.
                if (!_cancel.IsCancellationRequested) _status.Text = $"3D-Vorschau konnte nicht aufgebaut werden: {ex.Message}";
            }
            finally
            {
                // Runs on success, cancellation and handled errors alike, so the progress bar
                // never stays visible.
                _progress.Visibility = Visibility.Collapsed;
            }
        }

        private void UpdateCamera()
        {
            // This does nothing until a preview exists and the view has a size. LoadAsync and
            // SizeChanged call it again later.
            if (_preview is not { } preview || _view.ActualHeight <= 0 || _view.ActualWidth <= 0) return;
            var vertical = _camera.FieldOfView * Math.PI / 180;
            // Both tangents use half-angles. When the view is wider than tall, the angle is
            // narrowed by the aspect ratio so the model fits the shorter side. For example, 45° in
            // 1100×700 gives tan(22.5°)·0.636 ≈ 0.263, so the half-angle is about 14.8°.
            var horizontal = Math.Atan(Math.Tan(vertical / 2) * Math.Min(1, _view.ActualHeight / _view.ActualWidth));
            var modelRadius = Math.Sqrt(preview.Width * preview.Width + preview.Height * preview.Height + preview.Thickness * preview.Thickness) / 2;
            // Places the camera so the bounding sphere just fits, with 10% margin. A zoom above 1
            // moves the camera away. For example, radius 500 at 14.8° gives 500 / 0.255 · 1.1 ≈
            // 2157.
            var distance = modelRadius / Math.Sin(horizontal) * 1.1 * _zoom;
            var yaw = _yaw * Math.PI / 180;
            var elevation = _elevation * Math.PI / 180;
            // The orbit centre is half the thickness below z = 0, so rotation pivots around the
            // middle of the board's depth.
            var center = new Point3D(0, 0, -preview.Thickness / 2);
            var offset = new Vector3D(Math.Cos(yaw) * Math.Cos(elevation), Math.Sin(yaw) * Math.Cos(elevation), Math.Sin(elevation)) * distance;
            _camera.Position = center + offset;
            _camera.LookDirection = -offset;
            // The near plane grows with distance to keep depth precision, but never drops below
            // 0.1.
            _camera.NearPlaneDistance = Math.Max(0.1, distance / 10000);
            // The far plane lies well beyond the far side of the bounding sphere.
            _camera.FarPlaneDistance = distance + modelRadius * 4;
        }
    }
}
