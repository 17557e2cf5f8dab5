namespace Solmeto.Services.LanguagePacks;

/// <summary>
/// Categorises every observable end state of <see cref="IUninstallLanguagePackUseCase.UninstallAsync"/>.
/// </summary>
public enum UninstallOutcome
{
    /// <summary>Pack was removed and Defender exclusion was cleaned up.</summary>
    Success,

    /// <summary>
    /// Script printed the success marker but exited non-zero — most commonly
    /// <c>Remove-MpPreference</c> blocked by Tamper Protection, or <c>winget</c> exit 3010
    /// (reboot required). The package is removed but cleanup steps failed.
    /// </summary>
    PartialFailure,

    /// <summary>The UAC prompt was cancelled or group-policy denied elevation.</summary>
    ElevationDeclined,

    /// <summary>
    /// Script exited without printing the success marker and PowerShell produced no stderr
    /// (e.g., execution policy block). Nothing was removed.
    /// </summary>
    LaunchFailed,

    /// <summary>
    /// <c>LP-Cleanup.ps1</c> reported success but the language pack was not installed before
    /// cleanup began. No action was required.
    /// </summary>
    AlreadyNotInstalled,
}
