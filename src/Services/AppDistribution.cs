namespace ShadowBoardDesigner.Services;

internal static class AppDistribution
{
    /// <summary>
    /// Both flags are true, so RequireManufacturing always throws and the profile directory is the
    /// customer-test one.
    /// </summary>
    internal static bool IsCustomer { get; } = true;
    internal static bool IsCustomerTest { get; } = true;

    internal static void RequireManufacturing()
    {
        if (IsCustomer)
        {
            throw new InvalidOperationException(
                "Fertigungsdaten werden ausschließlich von TorsaLor bereitgestellt. Bitte Board senden verwenden.");
        }
    }

    /// <summary>
    /// The test flag is checked first, so it wins when both are set.
    /// </summary>
    internal static string ProfileDirectoryName => IsCustomerTest
        ? "TorsaLor-Kundentest"
        : IsCustomer
            ? "TorsaLor-Kunde"
            : "ShadowBoardDesigner";
}
