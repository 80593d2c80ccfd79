using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ShadowBoardDesigner.Services;

/// <summary>Starts the private, disposable SheetCam runtime.</summary>
internal static class SheetCamWorker
{
    private static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorsaLor-Fertigung", "SheetCam");

    /// <summary>Path to the machine-local CNC configuration created during setup.</summary>
    private static string SettingsPath => Path.Combine(Root, "Einstellungen.json");

    /// <summary>Reads machine-local CNC paths, falling back to the default installation.</summary>
    internal static Settings ReadSettings()
    {
        // A settings file containing JSON null deserialises to null and is rejected, instead of
        // silently falling back to the defaults.
        if (File.Exists(SettingsPath))
        {
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath)) ??
                throw new InvalidDataException("SheetCam-Einstellungen sind leer.");
        }

        string installation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "SheetCam SHADOWBOARD");
        return new Settings(
            installation,
            @"\\nas.example\torsalor\allgemein\Sicherung\SheetCam_Vorlagen\JOBVORLAGE_30_40_50_+1.4_neu.job",
            @"\\nas.example\torsalor\allgemein\Sicherung\SheetCam_Vorlagen\JOBVORLAGE_60_+1.4_neu.job",
            Path.Combine(installation, "Posts", "Mach3.scpost"));
    }

    /// <summary>Selects the only two allowed release template families.</summary>
    internal static string TemplatePath(Settings settings, int thickness) => thickness switch
    {
        30 or 40 or 50 => settings.Template30To50,
        60 => settings.Template60,
        _ => throw new InvalidDataException("Automatische SheetCam-Ausgabe ist für 30, 40, 50 und 60 mm vorgesehen.")
    };

    /// <summary>
    /// Copies the installed runtime into a private folder and returns the
    /// copied executable. The installed application remains untouched.
    /// </summary>
    private static string PrepareRuntime(Settings settings)
    {
        string executable = Path.Combine(settings.Installation, "SheetCam TNG.exe");
        if (!File.Exists(executable) || !File.Exists(settings.PostProcessor))
        {
            throw new InvalidDataException(
                "SheetCam SHADOWBOARD oder der freigegebene Mach3-Postprozessor wurde nicht gefunden.");
        }

        string runtime = Path.Combine(Root, "Laufzeit");
        Directory.CreateDirectory(runtime);
        foreach (string file in Directory.EnumerateFiles(settings.Installation))
        {
            string extension = Path.GetExtension(file);
            // Only the executable and .dll, .camlic and .ver files from the top level are copied;
            // everything else in the installation folder stays behind.
            if (file == executable ||
                extension.Equals(".dll", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".camlic", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".ver", StringComparison.OrdinalIgnoreCase))
            {
                CopyIfChanged(file, Path.Combine(runtime, Path.GetFileName(file)));
            }
        }

        CopyDirectory(Path.Combine(settings.Installation, "resources"), Path.Combine(runtime, "resources"));
        CopyDirectory(Path.Combine(settings.Installation, "Languages"), Path.Combine(runtime, "Languages"));
        CopyDirectory(Path.Combine(settings.Installation, "plugins", "dxf"), Path.Combine(runtime, "plugins", "dxf"));

        string plugins = Path.Combine(runtime, "plugins", "TorsaLor");
        Directory.CreateDirectory(plugins);
        using Stream bridge = typeof(SheetCamWorker).Assembly.GetManifestResourceStream("TorsaLor.SheetCamBridge.lua")
            ?? throw new InvalidDataException("Die SheetCam-Anbindung fehlt im Programm.");
        using StreamReader bridgeReader = new(bridge);
        // The bridge script is rewritten on every run, without a byte-order mark, so the embedded
        // version always wins.
        File.WriteAllText(Path.Combine(plugins, "TorsaLor.lua"), bridgeReader.ReadToEnd(), new UTF8Encoding(false));

        string executableCopy = Path.Combine(runtime, "TorsaLor-CAM.exe");
        CopyIfChanged(executable, executableCopy);
        string version = Path.ChangeExtension(executable, ".ver");
        if (File.Exists(version))
        {
            CopyIfChanged(version, Path.ChangeExtension(executableCopy, ".ver"));
        }

        // Use an isolated settings namespace, never the machine-wide product data.
        string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorsaLor-CAM");
        Directory.CreateDirectory(appData);
        string installedIni = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SheetCam TNG", "SheetCam TNG.ini");
        if (!File.Exists(installedIni))
        {
            throw new InvalidDataException("Die eingerichteten SheetCam-Maschinenparameter fehlen.");
        }
        string isolatedIni = Path.Combine(appData, "TorsaLor-CAM.ini");
        // An existing isolated ini is never overwritten, so machine parameters changed in the
        // installed ini after the first run are not picked up.
        if (!File.Exists(isolatedIni)) File.Copy(installedIni, isolatedIni);
        string? installedLicenseFolder = Path.GetDirectoryName(installedIni);
        string installedLicense = installedLicenseFolder is null ? "" : Path.Combine(installedLicenseFolder, "license.camlic");
        string isolatedLicense = Path.Combine(appData, "license.camlic");
        // The empty fallback path fails File.Exists, so a missing folder simply skips the copy.
        if (File.Exists(installedLicense) && !File.Exists(isolatedLicense)) File.Copy(installedLicense, isolatedLicense);
        return executableCopy;
    }

    /// <summary>Runs one authorized SheetCam calculation/finalisation request.</summary>
    internal static async Task Run(
        Settings settings,
        string workingDirectory,
        string template,
        string drawing,
        string job,
        string nc,
        CancellationToken cancellation = default,
        bool prepareOnly = false)
    {
        AppDistribution.RequireManufacturing();
        Directory.CreateDirectory(Root);
        FileStream activeLock;
        try
        {
            // FileShare.None makes the lock file exclusive, so a second Run fails here with an
            // IOException. The handle is held until the using block ends.
            activeLock = new FileStream(Path.Combine(Root, "Auftrag.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException exception)
        {
            throw new IOException("Eine andere TorsaLor-CAM-Berechnung läuft bereits. Bitte anschließend erneut senden.", exception);
        }

        using (activeLock)
        {
            string runtimeExecutable = PrepareRuntime(settings);
            string token = Guid.NewGuid().ToString("N");
            string result = Path.Combine(workingDirectory, token + ".result");
            string request = Path.Combine(workingDirectory, token + ".lua");
            SheetCamTemplate parsed = new(template);
            // Single throws unless the template has exactly one section named "Part 0".
            SheetCamTemplate.Section part = parsed.Sections.Single(section => section.Name == "Part 0");
            // Paths and the token go through Lua() for quoting. XPos and YPos are inserted raw
            // from the template, so they must already be valid Lua number text.
            File.WriteAllText(request,
                "return { Version=1, Token=" + Lua(token) + ", Template=" + Lua(template) + ", Drawing=" +
                Lua(drawing) + ", Job=" + Lua(job) + ", Nc=" + Lua(nc) + ", Post=" +
                Lua(settings.PostProcessor) + ", X=" + part.Values["XPos"] + ", Y=" +
                part.Values["YPos"] + ", PrepareOnly=true" + ", Result=" + Lua(result) + " }",
                new UTF8Encoding(false));
            ProcessStartInfo startInfo = new(runtimeExecutable)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(runtimeExecutable)!,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("/s");
            // The request path reaches the bridge plugin through this environment variable, not
            // the command line.
            startInfo.Environment["TORSALOR_CAM_REQUEST"] = request;
            using Process process = Process.Start(startInfo) ??
                throw new IOException("Die getrennte SheetCam-Berechnung konnte nicht gestartet werden.");
            // A matched result token is the success criterion; the process is
            // bounded by the timeout and force-stopped below in all cases.
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeSpan.FromMinutes(3));
            try
            {
                // The loop ends on a result file, or on process exit without one. In that case the
                // request's .error file, if present, supplies the message.
                while (!File.Exists(result) && !process.HasExited)
                {
                    // Demo output is truncated; reject it as soon as the marker appears.
                    if (File.Exists(nc))
                    {
                        using FileStream demoProbe = new(nc, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        // Only the last 2048 bytes are scanned, so a marker earlier in a longer
                        // file goes unseen. Max(0, ...) keeps short files from seeking before the
                        // start.
                        demoProbe.Seek(Math.Max(0, demoProbe.Length - 2048), SeekOrigin.Begin);
                        using StreamReader demoReader = new(demoProbe);
                        string probeTail = await demoReader.ReadToEndAsync(timeout.Token);
                        if (probeTail.Contains("Demo", StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException(
                                "SheetCam meldet bei der NC-Ausgabe eine Demo-Begrenzung. Der angezeigte Registrierungsstatus muss davon getrennt geprüft werden. Es wird kein unvollständiges Programm übernommen.");
                        }
                    }

                    // Task.Delay throws OperationCanceledException on timeout or caller
                    // cancellation; the catch below turns that into an IOException.
                    await Task.Delay(200, timeout.Token);
                }
                if (!File.Exists(result))
                {
                    string error = File.Exists(request + ".error") ? File.ReadAllText(request + ".error") : "Kein Berechnungsergebnis erhalten.";
                    throw new InvalidDataException("SheetCam: " + error);
                }
                string[] outcome = File.ReadAllLines(result);
                // The first line must repeat this run's token, so a stale result file from an
                // earlier request is never accepted. Lines from the third onward carry the failure
                // text.
                if (outcome.Length < 2 || outcome[0] != token || outcome[1] != "OK")
                {
                    throw new InvalidDataException("SheetCam-Berechnung fehlgeschlagen: " + string.Join(" ", outcome.Skip(2)));
                }

                // Waiting for exit before checking the job file ensures the worker has finished
                // writing it.
                await process.WaitForExitAsync(timeout.Token);
                if (!File.Exists(job)) throw new InvalidDataException("SheetCam hat den Job nicht vollständig geschrieben.");
                // The request always sends PrepareOnly=true; the prepareOnly parameter only
                // decides whether the installed postprocessor runs afterwards.
                if (!prepareOnly) await PostInstalled(settings, job, nc, timeout.Token);
            }
            catch (OperationCanceledException exception)
            {
                throw new IOException("Die SheetCam-Berechnung wurde abgebrochen oder hat das Zeitlimit überschritten. Bestehende Fertigungsdateien bleiben erhalten.", exception);
            }
            finally
            {
                if (!process.HasExited)
                {
                    // This runs on success, failure and timeout alike, so no worker process
                    // outlives the call. It waits without a token, because the linked token may
                    // already be cancelled.
                    process.Kill(entireProcessTree: true);
                    await process.WaitForExitAsync();
                }
            }
        }
    }

    /// <summary>Runs the installed SheetCam postprocessor, then requires a
    /// completed NC file without a demo limitation.</summary>
    private static async Task PostInstalled(Settings settings, string job, string nc, CancellationToken cancellation)
    {
        string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SheetCam TNG");
        string isolated = Path.Combine(appData, "TorsaLor-CAM-Post");
        Directory.CreateDirectory(isolated);
        string settingsPath = Path.Combine(isolated, "SheetCam TNG.ini");
        // After the first run, the isolated ini is reused and re-patched. Only the first run reads
        // the installed ini.
        string config = File.ReadAllText(File.Exists(settingsPath)
            ? settingsPath : Path.Combine(appData, "SheetCam TNG.ini"));
        // Startup plugins must never run on this worker.
        foreach (string plugin in new[] { "Mach", "USBCNC", "DNC", "Autoload", "BatchProcessing" })
            SetIniValue("Plugins/" + plugin, "Enabled", "0");
        SetIniValue("Plugins/DNC", "autoRun", "0");
        SetIniValue("Plugins/USBCNC", "autoSync", "0");
        SetIniValue("Plugins/USBCNC", "autoMonitor", "0");
        // Backslashes are doubled, so the ini value holds the path in escaped form. Example:
        // C:\P\x.scpost becomes C:\\P\\x.scpost.
        SetIniValue("Post", "Path", settings.PostProcessor.Replace(@"\", @"\\"));
        File.WriteAllText(settingsPath, config, new UTF8Encoding(false));
        string licenseSource = Path.Combine(appData, "license.camlic");
        string licenseTarget = Path.Combine(isolated, "license.camlic");
        if (!File.Exists(licenseTarget) && File.Exists(licenseSource)) File.Copy(licenseSource, licenseTarget);
        ProcessStartInfo post = new(Path.Combine(settings.Installation, "SheetCam TNG.exe"))
        {
            UseShellExecute = false,
            WorkingDirectory = settings.Installation,
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true
        };
        // "/c TorsaLor-CAM-Post" selects the isolated settings folder patched above.
        foreach (string argument in new[] { "/s", "/c", "TorsaLor-CAM-Post", "/p=" + nc, job })
            post.ArgumentList.Add(argument);
        using Process process = Process.Start(post) ?? throw new IOException("Installiertes SheetCam konnte nicht gestartet werden.");
        try
        {
            while (!process.HasExited)
            {
                if (File.Exists(nc))
                {
                    using FileStream probe = new(nc, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    probe.Seek(Math.Max(0, probe.Length - 2048), SeekOrigin.Begin);
                    using StreamReader reader = new(probe);
                    if ((await reader.ReadToEndAsync(cancellation)).Contains("Demo", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("SheetCam hat die NC-Ausgabe durch eine Demo-Begrenzung gekürzt.");
                }
                await Task.Delay(200, cancellation);
            }
            // An NC file under 100 bytes counts as incomplete, even when the exit code is 0.
            if (process.ExitCode != 0 || !File.Exists(nc) || new FileInfo(nc).Length < 100)
                throw new InvalidDataException("Die installierte SheetCam-Version hat keine vollständige NC-Datei erzeugt.");
        }
        finally
        {
            // The process is killed if it is still running, for example after a demo marker or
            // cancellation.
            if (!process.HasExited) { process.Kill(true); await process.WaitForExitAsync(); }
        }

        void SetIniValue(string section, string key, string value)
        {
            // This matches a section from its header up to the next header or the end of text.
            // (?ms) lets ^ match at each line start and . cross newlines.
            string pattern = @"(?ms)(^\[" + System.Text.RegularExpressions.Regex.Escape(section) + @"\]\r?\n)(.*?)(?=^\[|\z)";
            if (!System.Text.RegularExpressions.Regex.IsMatch(config, pattern))
            {
                // A missing section is appended with only this key. A later call for the same
                // section then finds it and rewrites it.
                config += "\r\n[" + section + "]\r\n" + key + "=" + value + "\r\n";
                return;
            }
            // The new key is placed first in the section, and every earlier line for that key is
            // removed. Repeated calls therefore leave exactly one entry.
            config = System.Text.RegularExpressions.Regex.Replace(config, pattern, match =>
                match.Groups[1].Value + key + "=" + value + "\r\n" +
                System.Text.RegularExpressions.Regex.Replace(match.Groups[2].Value, "(?m)^" + System.Text.RegularExpressions.Regex.Escape(key) + "=[^\\r\\n]*\\r?\\n?", ""));
        }
    }

    /// <summary>
    /// Backslashes are escaped before quotes, so the quote escape's own backslash is not doubled
    /// again. NUL characters are dropped.
    /// </summary>
    private static string Lua(string value) => "\"" + value
        .Replace(@"\", @"\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal)
        .Replace("\r", "\\r", StringComparison.Ordinal).Replace("\n", "\\n", StringComparison.Ordinal)
        .Replace("\0", "", StringComparison.Ordinal) + "\"";

    private static void CopyIfChanged(string source, string target)
    {
        // Equal length and equal UTC write time count as unchanged. Line 290 copies the source
        // time so that this test holds on the next run.
        if (File.Exists(target) && new FileInfo(source).Length == new FileInfo(target).Length &&
            File.GetLastWriteTimeUtc(source) == File.GetLastWriteTimeUtc(target)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target, true);
        File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(source));
    }

    private static void CopyDirectory(string source, string target)
    {
        if (!Directory.Exists(source)) return;
        // Linked folders are rejected rather than followed, so no copy leaves the installation
        // tree. Each nested folder is checked on recursion.
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Verknüpfte SheetCam-Laufzeitordner werden nicht übernommen.");
        Directory.CreateDirectory(target);
        foreach (string file in Directory.EnumerateFiles(source))
            CopyIfChanged(file, Path.Combine(target, Path.GetFileName(file)));
        foreach (string directory in Directory.EnumerateDirectories(source))
            CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
    }

    internal sealed record Settings(
        string Installation,
        string Template30To50,
        string Template60,
        string PostProcessor);
}
