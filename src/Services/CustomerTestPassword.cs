using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ShadowBoardDesigner.Services;

internal static class CustomerTestPassword
{
    private sealed record Verifier(string Salt, string Hash, int Iterations);

    internal static bool Verify(string password)
    {
        // Only customer test builds accept any password; all other builds always return false.
        if (!AppDistribution.IsCustomerTest) return false;

        const string resourceName = "BoardIt.CustomerTestVerifier.json";
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
            ?? throw new InvalidDataException("Der Passwortprüfwert für diesen Kundentest fehlt.");
        var verifier = JsonSerializer.Deserialize<Verifier>(stream)
            ?? throw new InvalidDataException("Der Passwortprüfwert für diesen Kundentest ist ungültig.");
        var salt = Convert.FromBase64String(verifier.Salt);
        var expectedHash = Convert.FromBase64String(verifier.Hash);
        // Rejects a verifier outside these bounds rather than comparing against it; 32 bytes
        // matches the SHA-256 output length requested below.
        if (verifier.Iterations is < 100_000 or > 1_000_000 ||
            salt.Length is < 16 or > 64 ||
            expectedHash.Length != 32)
            throw new InvalidDataException("Die Passwortprüfeinstellungen für diesen Kundentest sind ungültig.");

        var passwordBytes = Encoding.UTF8.GetBytes(password);
        byte[]? actualHash = null;
        try
        {
            actualHash = Rfc2898DeriveBytes.Pbkdf2(
                passwordBytes, salt, verifier.Iterations, HashAlgorithmName.SHA256, expectedHash.Length);
            // Constant-time comparison so the time taken does not reveal how many leading bytes
            // matched.
            return CryptographicOperations.FixedTimeEquals(actualHash, expectedHash);
        }
        finally
        {
            // Clears the password bytes and derived hash whether the comparison succeeds, fails or
            // throws.
            CryptographicOperations.ZeroMemory(passwordBytes);
            if (actualHash != null) CryptographicOperations.ZeroMemory(actualHash);
        }
    }
}
