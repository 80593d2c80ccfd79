using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ShadowBoardDesigner;

/// <summary>Required customer/project identification dialog.</summary>
public partial class CustomerWelcomeWindow : Window
{
    readonly MainWindowViewModel _model;
    bool _showEmailValidation;
    Task<bool>? _projectDirectoryCreation;
    (string Title, string Order, string Contact, string Location)? _preparedDirectory;

    internal CustomerWelcomeWindow(MainWindowViewModel model, bool atStartup)
    {
        _model = model;
        InitializeComponent();
        foreach (TextBox field in new[] { ProjectTitle, OrderNumber, Contact })
            field.LostKeyboardFocus += async (_, _) => await PrepareNamedProjectDirectory();
        Email.LostKeyboardFocus += (_, _) => { _showEmailValidation = true; ValidateEmail(); };
        Email.TextChanged += (_, _) => { if (_showEmailValidation) ValidateEmail(); };
        RememberUser.ToolTip = "Dauerhafte Speicherung für das Windows-Benutzerkonto "
            + Environment.UserName + ". Zum Widerrufen deaktivieren und Übernehmen wählen.";
        if (!atStartup)
        {
            Title = "Kunden- und Projektdaten";
            ContinueButton.Content = "Übernehmen";
        }
        Loaded += (_, _) =>
        {
            DialogPlacement.CenterOnOwner(this, 1040, 810, 760, 540);
            LoadProjectFields();
            Company.Focus();
        };
    }

    internal void LoadProjectFields()
    {
        CustomerProjectDetails details = _model.CustomerDetails ?? CustomerProjectDetails.Empty;
        Company.Text = details.Company;
        CompanyAddress.Text = details.CompanyAddress;
        Contact.Text = details.Contact;
        Email.Text = details.Email;
        Phone.Text = details.Phone;
        ProjectTitle.Text = _model.ProjectName;
        OrderNumber.Text = details.OrderNumber;
        ProjectLocation.Text = string.IsNullOrWhiteSpace(details.ProjectBaseDirectory)
            ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            : details.ProjectBaseDirectory;
        CostCenter.Text = details.CostCenter;
        ShippingAddress.Text = details.ShippingAddress;
        BillingAddress.Text = details.BillingAddress;
        ShippingSection.IsExpanded = !string.IsNullOrWhiteSpace(details.ShippingAddress);
        BillingSection.IsExpanded = !string.IsNullOrWhiteSpace(details.BillingAddress);
        VatId.Text = details.VatId;
        XRechnung.IsChecked = details.XRechnung;
        PdfInvoice.IsChecked = details.PdfInvoice;
        RememberUser.IsChecked = Application.Current is App app && app.WelcomeCustomers.Current?.RememberUntilRevoked == true;
    }

    /// <summary>
    /// Returns false only when creating the folder failed. Empty title and order, an unloaded
    /// window, or an unchanged set of names all count as success without touching the disk.
    /// </summary>
    async Task<bool> PrepareNamedProjectDirectory()
    {
        if (!IsLoaded)
            return true;
        // Waits for a creation still in flight so two folders are never created at once for
        // different drafts.
        if (_projectDirectoryCreation is { IsCompleted: false } inFlight)
            await inFlight;
        // The window may have closed during that wait; skip the work then.
        if (!IsLoaded)
            return true;
        var names = (titleDraft: ProjectTitle.Text.Trim(), orderDraft: OrderNumber.Text.Trim(),
            contactDraft: Contact.Text.Trim(), locationDraft: ProjectLocation.Text.Trim());
        if (names.titleDraft.Length == 0 && names.orderDraft.Length == 0)
            return true;
        // Tuple equality compares all four trimmed values, so refocusing a field without edits
        // does not create the folder again.
        if (_preparedDirectory == names)
            return true;
        // The task is stored before awaiting so a concurrent call can find it and wait.
        return await (_projectDirectoryCreation = CreateNamedProjectDirectory(names));
    }

    async Task<bool> CreateNamedProjectDirectory(
        (string Title, string Order, string Contact, string Location) names)
    {
        DesktopBoardArchive archive;
        try
        {
            archive = new DesktopBoardArchive(names.Title, names.Order, names.Contact, null, names.Location);
            await Task.Run(() => archive.GetDirectory(names.Title, names.Order, names.Contact));
            // Recorded only after success, so a failed attempt is retried on the next focus loss
            // or on Accept.
            _preparedDirectory = names;
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // After the window closes, its controls are no longer updated; the caller only
            // receives false.
            if (IsLoaded)
            {
                RequiredFieldsError.Text = "Der Projektordner konnte nicht angelegt werden: " + error.Message;
                RequiredFieldsError.Visibility = Visibility.Visible;
            }
            return false;
        }
    }

    async void ChooseProjectLocation(object? sender, RoutedEventArgs e)
    {
        Microsoft.Win32.OpenFolderDialog dialog = new()
        {
            Title = "Ablageort für den Projektordner wählen",
            InitialDirectory = Directory.Exists(ProjectLocation.Text)
                ? ProjectLocation.Text
                : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true)
            return;
        ProjectLocation.Text = dialog.FolderName;
        await PrepareNamedProjectDirectory();
    }

    async void Accept(object? sender, RoutedEventArgs e)
    {
        bool requiresVatId = XRechnung.IsChecked == true;
        // The VAT ID is required only when XRechnung is checked; every other listed field is
        // always required.
        var missing = new[]
        {
            (Company, "Firma"), (CompanyAddress, "Adresse"), (Contact, "Ansprechpartner"),
            (Email, "E-Mail"), (ProjectTitle, "Projektname"),
            (VatId, "USt-IdNr. (XRechnung)")
        }.Where(entry => ReferenceEquals(entry.Item1, VatId)
            ? requiresVatId && string.IsNullOrWhiteSpace(entry.Item1.Text)
            : string.IsNullOrWhiteSpace(entry.Item1.Text)).ToArray();
        if (missing.Length > 0)
        {
            RequiredFieldsError.Text = "Bitte ausfüllen: " + string.Join(", ", missing.Select(entry => entry.Item2)) + ".";
            RequiredFieldsError.Visibility = Visibility.Visible;
            // Focus goes to the first missing field in list order, which follows the form from top
            // to bottom.
            missing[0].Item1.BringIntoView();
            missing[0].Item1.Focus();
            return;
        }
        RequiredFieldsError.Visibility = Visibility.Collapsed;
        _showEmailValidation = true;
        if (!ValidateEmail())
        {
            Email.BringIntoView();
            Email.Focus();
            Email.SelectAll();
            return;
        }

        var details = new CustomerProjectDetails(
            Company.Text.Trim(), CompanyAddress.Text.Trim(), Contact.Text.Trim(), Email.Text.Trim(), Phone.Text.Trim(),
            CostCenter.Text.Trim(), ShippingAddress.Text.Trim(), BillingAddress.Text.Trim(),
            VatId.Text.Trim(), XRechnung.IsChecked == true, PdfInvoice.IsChecked == true)
        {
            OrderNumber = OrderNumber.Text.Trim(),
            ProjectBaseDirectory = ProjectLocation.Text.Trim()
        };
        string projectName = ProjectTitle.Text.Trim();
        // Accept stops if the project folder cannot be created, so confirmed details always have
        // an existing folder.
        if (!await PrepareNamedProjectDirectory())
            return;
        // Disabled during the awaits below to block a second Accept; each early return re-enables
        // it.
        IsEnabled = false;
        if (Application.Current is App app)
        {
            // Pending preferences are flushed before CaptureSettings reads them for the remembered
            // entry.
            if (app.UserPreferences is { } preferences)
                await preferences.Flush();
            WelcomeCustomerCache.Entry? previous = app.WelcomeCustomers.Current;
            // Revoking the remembered user first deletes the personal toolbar keyed by the
            // previous details. If that fails, nothing is forgotten and the dialog stays open.
            if (RememberUser.IsChecked != true && previous?.RememberUntilRevoked == true)
            {
                try
                {
                    await app.PersonalToolbars.Forget(PersonalToolbarStore.Key(previous.Details));
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException
                    or System.Runtime.InteropServices.COMException or System.Text.Json.JsonException)
                {
                    IsEnabled = true;
                    RequiredFieldsError.Text = "Die persönliche Leiste konnte nicht gelöscht werden: " + error.Message;
                    RequiredFieldsError.Visibility = Visibility.Visible;
                    return;
                }
            }
            // Saving falls back to previously stored settings when no preferences exist and keeps
            // the earlier board defaults.
            bool saved = RememberUser.IsChecked == true
                ? await app.WelcomeCustomers.Save(new(details, projectName, true, app.UserPreferences?.CaptureSettings() ?? previous?.Settings, previous?.BoardDefaults))
                : await app.WelcomeCustomers.Forget();
            if (!saved)
            {
                IsEnabled = true;
                RequiredFieldsError.Text = app.WelcomeCustomers.LastError!;
                RequiredFieldsError.Visibility = Visibility.Visible;
                return;
            }
            // Settings are dropped only after the cache forget succeeded.
            if (RememberUser.IsChecked != true)
                app.UserPreferences?.ForgetSettings();
        }
        // The dialog may have closed during the awaits; setting DialogResult then would throw, so
        // the model is left unchanged.
        if (!IsLoaded)
            return;
        _model.CustomerDetails = details;
        _model.ProjectName = projectName;
        DialogResult = true;
    }
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (e.Key == Key.Escape)
        {
            // Handled in preview so Escape closes the dialog before a focused text box can use the
            // key.
            e.Handled = true;
            Close();
        }
    }

    bool ValidateEmail()
    {
        bool valid = EmailAddressValidation.IsPlausible(Email.Text);
        EmailError.Visibility = valid ? Visibility.Collapsed : Visibility.Visible;
        if (valid)
            Email.ClearValue(Control.BorderBrushProperty);
        else
            Email.BorderBrush = System.Windows.Media.Brushes.DarkRed;
        return valid;
    }
}
