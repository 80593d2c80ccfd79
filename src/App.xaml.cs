using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

public partial class App : Application
{
    internal CustomerOrderAccess CustomerAccess { get; } = new();
    internal WelcomeCustomerCache WelcomeCustomers { get; } = new();
    internal PersonalToolbarStore PersonalToolbars { get; } = new();
    internal PhotoReferenceProfileStore PhotoReferences { get; } = new();
    internal UserPreferencePersistence? UserPreferences { get; private set; }
    private bool _editorStarted;

    protected override async void OnStartup(StartupEventArgs e)
    {
        if (e.Args is ["--prepare-access-server", var directory, var publicKeyPath])
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Exit code 0 means success and 2 means one of the listed setup failures.
            try { await CustomerAccessServerSetup.Prepare(directory, publicKeyPath); Shutdown(0); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException) { Shutdown(2); }
            return;
        }
        if (e.Args is ["--prepare-customer-key", var keyPath])
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                await Task.Run(() => ManufacturingIdentity.Initialize(keyPath));
                Shutdown(0);
            }
            catch (Exception ex)
            {
                // No window is open in this mode, so the error message goes to a file and the exit
                // code becomes 1.
                var diagnostic = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ShadowBoardDesigner", "manufacturing-setup-error.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(diagnostic)!);
                File.WriteAllText(diagnostic, ex.Message);
                Shutdown(1);
            }
            return;
        }
        if (StampProcess.IsWorker(e.Args))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(StampProcess.Run(e.Args));
            return;
        }
        if (CornerRadiusProcess.IsWorker(e.Args))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(CornerRadiusProcess.Run(e.Args));
            return;
        }

        base.OnStartup(e);
        InterfaceLanguage.Current.Initialize();   // before any window is built, so it lands intact
        ToolFolderColors.Initialize();
        NumericInputCalculations.Initialize();
        // Explicit mode keeps the app alive while the welcome dialog, set as MainWindow, opens and
        // closes; closing it must not end the process before the editor exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var cached = await WelcomeCustomers.Read();
        var mainModel = new MainWindowViewModel();

        if (cached is not null)
        {
            mainModel.CustomerDetails = cached.Details;
            mainModel.ProjectName = cached.ProjectName;
            if (cached.RememberUntilRevoked)
                UserPreferencePersistence.ApplyBoardDefaults(mainModel.SelectedBoard, cached.BoardDefaults);
        }
        await mainModel.RestoreRecovery();
        UserPreferences = new(WelcomeCustomers, mainModel);
        await UserPreferences.LoadSliders();

        // The welcome dialog opens when nothing is cached or the stored customer still lacks a
        // required VAT ID.
        if (cached is null || mainModel.CustomerDetails is { MissingRequiredVatId: true })
        {
            var welcome = new CustomerWelcomeWindow(mainModel, atStartup: true) { WindowStartupLocation = WindowStartupLocation.CenterScreen };
            MainWindow = welcome;
            if (welcome.ShowDialog() != true) { Shutdown(); return; }
        }
        else
        {
            // Only fills gaps, so details and a project name restored from recovery win over the
            // cached ones.
            mainModel.CustomerDetails ??= cached.Details;
            if (string.IsNullOrWhiteSpace(mainModel.ProjectName))
                mainModel.ProjectName = cached.ProjectName;
        }

        var editor = new MainWindow { DataContext = mainModel };
        if (AppDistribution.IsCustomer)
            editor.Title += AppDistribution.IsCustomerTest ? " · Kundentest" : " · Kundenversion";
        MainWindow = editor;
        // From here on, closing the editor ends the application.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        EventHandler? restore = null;
        // The handler removes itself, so photo recovery runs once, after the editor's first
        // render.
        restore = async (_, _) =>
        {
            editor.ContentRendered -= restore;
            mainModel.CompleteLoadedBoardEditing();
            await mainModel.RestorePhotoRecovery();
        };
        editor.ContentRendered += restore;
        _editorStarted = true;
        editor.Show();
        mainModel.StartDesktopArchive(null);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // A session is marked clean only after the editor has been opened and no photo recovery is
        // pending.
        if (_editorStarted && MainWindow?.DataContext is MainWindowViewModel model && !model.HasPendingPhotoRecovery)
            SessionRecoveryStore.MarkClean();
        base.OnExit(e);
    }
}
