using ShadowBoardDesigner.Services;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ShadowBoardDesigner;

/// <summary>
/// The manufacturer's administration of customer activation codes: sets up the connection to the
/// code service, opens an order, issues a code for an order and a customer e-mail, and revokes a
/// code by its id. Manufacturing only.
/// </summary>
internal sealed class CustomerCodesWindow : Window
{
    readonly TextBox _endpoint = new() { MinHeight = 28 };
    readonly PasswordBox _token = new() { MinHeight = 28 };
    readonly TextBox _order = new() { MinHeight = 28 };
    readonly TextBox _email = new() { MinHeight = 28 };
    readonly CheckBox _permanent = new() { Content = "Dauerhaft gültig (ohne Ablauf)", Margin = new Thickness(0, 8, 0, 0) };
    readonly TextBox _codeId = new() { MinHeight = 28 };
    readonly TextBox _result = new() { IsReadOnly = true, MinHeight = 28, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
    readonly StackPanel _form = new() { Margin = new Thickness(20) };
    readonly CancellationTokenSource _closing = new();

    internal CustomerCodesWindow(CustomerProjectDetails? details)
    {
        AppDistribution.RequireManufacturing();
        Title = "Board IT · Freischaltcodes verwalten";
        Width = 720;
        Height = 780;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = new ScrollViewer { Content = _form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _form.Children.Add(new TextBlock { Text = "🔑 Freischaltcodes verwalten", FontSize = 22 });
        _form.Children.Add(new TextBlock
        {
            Text = "Codes gelten für eine Hauptauftragsnummer und eine Kunden-E-Mail. "
                + "Der Administratorzugang wird nur verschlüsselt für dieses Windows-Benutzerkonto gespeichert.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 10)
        });
        _form.Children.Add(new Label { Content = "HTTPS-Adresse der Codeverwaltung", Target = _endpoint });
        _form.Children.Add(_endpoint);
        _form.Children.Add(new Label { Content = "Administratorzugang", Target = _token });
        _form.Children.Add(_token);
        Action("💾 Serververbindung speichern", SaveConnection);
        // The project's order and e-mail prefill the form; a board suffix is dropped because codes
        // belong to the main order.
        _order.Text = CustomerOrderAccess.BaseOrder(details?.OrderNumber ?? "") ?? details?.OrderNumber?.Trim() ?? "";
        _email.Text = details?.Email ?? "";
        _form.Children.Add(new Label { Content = "Auftragsnummer (Hauptauftrag, z. B. 2026-2089)", Target = _order });
        _form.Children.Add(_order);
        _form.Children.Add(new Label { Content = "Kunden-E-Mail", Target = _email });
        _form.Children.Add(_email);
        _form.Children.Add(_permanent);
        Action("📂 Auftrag für die Onlineannahme öffnen", () => Execute("openOrder"));
        Action("＋ Freischaltcode ausstellen", () => Execute("issue"));
        _form.Children.Add(new Label { Content = "Code-ID (zum Sperren)", Target = _codeId });
        _form.Children.Add(_codeId);
        Action("⊘ Code sperren", () => Execute("revokeCode"));
        _form.Children.Add(new Label { Content = "Ergebnis", Target = _result });
        _form.Children.Add(_result);
        _form.Children.Add(_status);
        Loaded += async (_, _) =>
        {
            try
            {
                // The stored connection fills the address; the token stays hidden and is reused
                // unless a new one is entered.
                if (await CustomerAccessAdministration.Load() is { } connection)
                    _endpoint.Text = connection.Endpoint;
                else
                    _status.Text = "Noch keine Serververbindung eingerichtet.";
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or COMException or CryptographicException)
            {
                _status.Text = "Die gespeicherte Serververbindung ist nicht lesbar. Bitte neu einrichten.";
            }
        };
        // Cancelling ends any running request; the button handler then leaves the closed form
        // alone.
        Closed += (_, _) => _closing.Cancel();
    }

    async Task SaveConnection()
    {
        await CustomerAccessAdministration.Save(new(_endpoint.Text.Trim(), _token.Password));
        _token.Clear();
        _status.Text = "Serververbindung gespeichert.";
    }

    async Task Execute(string operation)
    {
        var connection = await CustomerAccessAdministration.Load()
            ?? throw new InvalidOperationException("Bitte zuerst die Serververbindung einrichten.");
        _result.Text = "";
        var reply = await CustomerAccessAdministration.Execute(connection, operation, _order.Text,
            _email.Text, _permanent.IsChecked == true, _codeId.Text.Trim(), _closing.Token);
        // An issued code is shown once with its id, so it can be passed on and revoked later.
        _result.Text = string.Join(Environment.NewLine, new[]
        {
            reply.Code is null ? null : "Freischaltcode: " + reply.Code,
            reply.CodeId is null ? null : "Code-ID: " + reply.CodeId,
            reply.Message
        }.Where(line => !string.IsNullOrWhiteSpace(line)));
        _status.Text = operation switch
        {
            "issue" => "Freischaltcode ausgestellt.",
            "openOrder" => "Auftrag geöffnet.",
            _ => "Code gesperrt."
        };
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
            catch (OperationCanceledException) { _status.Text = "Vorgang abgebrochen."; }
            catch (Exception error) when (error is ArgumentException or IOException or InvalidOperationException or HttpRequestException or JsonException or UnauthorizedAccessException or COMException or CryptographicException)
            { _status.Text = error is ArgumentException or InvalidOperationException or IOException ? error.Message
                : "Codeverwaltung nicht erreichbar oder noch nicht eingerichtet."; }
            finally { if (!_closing.IsCancellationRequested) _form.IsEnabled = true; }
        };
        _form.Children.Add(button);
    }
}
