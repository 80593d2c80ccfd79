using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ShadowBoardDesigner.Services;

internal static class CustomerAccessServerSetup
{
    internal static async Task Prepare(string privateConfigFile, string serverDataDirectory)
    {
        AppDistribution.RequireManufacturing();
        // The local file must be new and fully qualified; the server path must be absolute and
        // single-line, since it goes into PHP source.
        if (!Path.IsPathFullyQualified(privateConfigFile) || File.Exists(privateConfigFile)
            || !serverDataDirectory.StartsWith('/') || serverDataDirectory.IndexOfAny(['\r', '\n', '\0']) >= 0)
            throw new ArgumentException("Neue private lokale Konfigurationsdatei und absoluten Server-Ablagepfad angeben.");

        // 32 random bytes each, written as 64 hex characters, which also passes the token checks
        // in Validate.
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        string pepper = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        string serverConfiguration =
            "<?php\n" +
            "return [\n" +
            " 'adminToken' => " + Php(token) + ",\n" +
            " 'pepper' => " + Php(pepper) + ",\n" +
            " 'dataDirectory' => " + Php(serverDataDirectory.TrimEnd('/')) + ",\n" +
            "];\n";

        Directory.CreateDirectory(Path.GetDirectoryName(privateConfigFile)!);
        // CreateNew makes the write fail instead of overwriting an existing configuration.
        await using (var output = new FileStream(privateConfigFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            byte[] bytes = Encoding.UTF8.GetBytes(serverConfiguration);
            try
            {
                await output.WriteAsync(bytes);
                await output.FlushAsync();
            }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }

        // Saves the same token encrypted for this user, so the admin connection matches the
        // generated server file.
        await CustomerAccessAdministration.Save(new(
            "https://www.vendor-portal.example/api/customer-access/admin.php", token));
    }

    /// <summary>
    /// Escapes backslash first, then the quote, giving a single-quoted PHP string literal; for
    /// example a'b becomes 'a\'b'.
    /// </summary>
    internal static string Php(string value) =>
        "'" + value.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
}
