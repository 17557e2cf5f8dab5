namespace Solmeto.Services.LanguagePacks;

/// <summary>
/// Categorises every observable end state of <see cref="LanguagePackService.UninstallAsync"/>.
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
    /// None of the packs was installed when the call began, so <c>install-ocr-languages.ps1</c>
    /// was not run. No action was required.
    /// </summary>
    AlreadyNotInstalled,
}
