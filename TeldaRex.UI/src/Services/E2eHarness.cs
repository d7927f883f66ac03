namespace TeldaRex.App.Services;

/// <summary>
/// E2E test harness seam.  Inactive in this build.
/// </summary>
public static class E2eHarness
{
    /// <summary>
    /// Name of the sentinel file used by the test driver.
    /// </summary>
    public const string MarkerFile = "e2e.marker";

    /// <summary>
    /// Always false, so every guard on it, such as the early return in
    /// ModelProvisioner.StartIfNeeded, never triggers.
    /// </summary>
    public static bool IsActive => false;
}
