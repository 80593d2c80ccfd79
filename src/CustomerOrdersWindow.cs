using Microsoft.Win32;
using ShadowBoardDesigner.Services;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ShadowBoardDesigner;

internal sealed class CustomerOrdersWindow : Window
{
    readonly ListBox _entries = new() { SelectionMode = SelectionMode.Extended, MinHeight = 220 };
    readonly TextBox _target = new() { IsReadOnly = true, MinHeight = 28 };
    readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
    readonly StackPanel _form = new() { Margin = new Thickness(20) };
    readonly CancellationTokenSource _closing = new();
    CustomerAccessAdministration.Connection? _connection;

    /// <summary>
    /// Remembered backup folder lives per Windows user under local app data, outside the backup
    /// folder itself, so it survives choosing a different target.
    /// </summary>
    static string Preference => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ShadowBoardDesigner", "CustomerAccess", "backup-directory.txt");

    internal CustomerOrdersWindow()
    {
        AppDistribution.RequireManufacturing();
        Title = "Board IT · Kundenaufträge herunterladen";
        Width = 850;
        Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = new ScrollViewer { Content = _form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _form.Children.Add(new TextBlock { Text = "↓ Kundenaufträge herunterladen", FontSize = 22 });
        _form.Children.Add(new TextBlock
        {
            Text = "Eingänge auswählen und lokal sichern. Die Onlinekopien bleiben erhalten. "
                + "Jeder Eingang erhält einen eigenen Unterordner; vorhandene Sicherungen werden nicht überschrieben.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 10)
        });
        Action("↻ Eingänge laden", LoadEntries);
        _form.Children.Add(_entries);
        _form.Children.Add(new Label { Content = "Lokaler Sicherungsordner" });
        _form.Children.Add(_target);
        Action("📁 Zielordner wählen", () =>
        {
            OpenFolderDialog dialog = new()
            {
                Title = "Sicherung der Kundenaufträge",
                InitialDirectory = _target.Text
            };
            if (dialog.ShowDialog(this) == true)
            {
                _target.Text = dialog.FolderName;
                // The settings folder may not exist on first use; create it before writing the
                // remembered path.
                Directory.CreateDirectory(Path.GetDirectoryName(Preference)!);
                File.WriteAllText(Preference, _target.Text);
            }
            return Task.CompletedTask;
        });
        Action("↓ Auswahl herunterladen und sichern", Download);
        _form.Children.Add(_status);
        Loaded += (_, _) =>
        {
            try
            {
                // A missing file leaves the target empty; Download then refuses until a fully
                // qualified folder is chosen.
                if (File.Exists(Preference))
                    _target.Text = File.ReadAllText(Preference).Trim();
            }
            catch (IOException)
            {
                _status.Text = "Bitte den lokalen Sicherungsordner neu wählen.";
            }
        };
        Closed += (_, _) =>
        {
            // Cancelling here ends any running list or download; the button handler sees the
            // cancelled token and leaves the form disabled after close.
            _closing.Cancel();
            _connection = null;
        };
    }

    async Task LoadEntries()
    {
        _entries.ItemsSource = null;
        // A missing server connection becomes an InvalidOperationException, whose message the
        // button handler shows verbatim.
        _connection = await CustomerAccessAdministration.Load()
            ?? throw new InvalidOperationException(
                "Bitte zuerst die Serververbindung unter Freischaltcodes einrichten. Die Onlineannahme muss aktiviert sein.");
        IReadOnlyList<CustomerOrderInbox.Entry> entries = await CustomerOrderInbox.List(
            _connection, _closing.Token);
        _entries.ItemsSource = entries;
        _status.Text = entries.Count == 0
            ? "Keine vollständig empfangenen Kundenaufträge vorhanden."
            : $"{entries.Count} Eingänge. Auswahl mit Strg/Shift möglich.";
    }

    async Task Download()
    {
        // Copy the selection before the first await, so changes to the list during the downloads
        // do not alter the batch.
        CustomerOrderInbox.Entry[] selected = [.. _entries.SelectedItems.Cast<CustomerOrderInbox.Entry>()];
        if (selected.Length == 0 || _connection is null)
            throw new InvalidOperationException("Bitte zuerst Eingänge laden und mindestens einen auswählen.");
        // A relative or empty path is rejected here, so backups never land in the working
        // directory.
        if (!Path.IsPathFullyQualified(_target.Text))
            throw new InvalidOperationException("Bitte einen lokalen Sicherungsordner wählen.");
        var progress = new Progress<string>(message => _status.Text = message);
        int saved = 0, failed = 0;
        string? lastError = null;
        // Each entry is saved independently: a failing entry is counted and the loop continues,
        // while cancellation still propagates and stops the batch.
        foreach (CustomerOrderInbox.Entry entry in selected)
        {
            try
            {
                await CustomerOrderInbox.Download(_connection, entry, _target.Text, progress, _closing.Token);
                saved++;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or HttpRequestException or JsonException or CryptographicException)
            {
                failed++;
                // Only file system messages are shown; network, JSON and decryption failures get
                // one generic text.
                lastError = error is IOException or UnauthorizedAccessException ? error.Message
                    : "Download oder Entschlüsselung nicht erfolgreich.";
            }
        }
        _status.Text = $"{saved} Eingang/Eingänge gesichert, {failed} nicht gesichert. "
            + "Onlinekopien bleiben erhalten."
            + (lastError is null ? "" : " Letzter Hinweis: " + lastError);
    }

    /// <summary>
    /// Adds a button that disables the whole form while its task runs, so actions cannot overlap.
    /// Expected failures become status text; any other exception still escapes the handler.
    /// </summary>
    void Action(string caption, Func<Task> action)
    {
        var button = new Button { Content = caption, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 6, 0, 8) };
        button.Click += async (_, _) =>
        {
            _form.IsEnabled = false;
            _status.Text = "Vorgang läuft …";
            try { await action(); }
            catch (OperationCanceledException) { _status.Text = "Sicherung abgebrochen. Onlinekopien bleiben erhalten."; }
            catch (Exception error) when (error is IOException or InvalidOperationException or HttpRequestException or JsonException or UnauthorizedAccessException or CryptographicException)
            { _status.Text = error is InvalidOperationException or IOException ? error.Message
                : "Onlineeingang nicht erreichbar oder noch nicht eingerichtet. Keine Sicherung bestätigt."; }
            finally { if (!_closing.IsCancellationRequested) _form.IsEnabled = true; }
        };
        _form.Children.Add(button);
    }
}
