namespace Solmeto.Services.LanguagePacks;

/// <summary>
/// Categorises every observable end state of <see cref="LanguagePackService.InstallAsync"/>
/// so callers can pick the matching message without re-deriving the branching rules.
/// </summary>
public enum InstallOutcome
{
    /// <summary>The pack was installed cleanly.</summary>
    Success,

    /// <summary>
    /// The script ran past the success marker (<c>SOLMETO_INSTALL_LP_SUCCESS</c>) and exited
    /// non-zero. Most commonly this is <c>Add-MpPreference</c> being blocked on Windows
    /// Home. The pack is installed but the bundled <c>DefaultEngine.fgd</c> could not be
    /// whitelisted by Defender.
    /// </summary>
    PartialFailure,

    /// <summary>
    /// The UAC prompt was cancelled, or group-policy restrictions denied elevation.
    /// Common across managed devices where the helper account cannot self-elevate.
    /// </summary>
    ElevationDeclined,

    /// <summary>
    /// The script never printed the success marker AND PowerShell crashed before printing
    /// any error output — for example, an unsigned-by-policy environment that blocks the
    /// helper regardless of <c>-ExecutionPolicy Bypass</c>.
    /// </summary>
    LaunchFailed,

    /// <summary>
    /// Every requested pack was already installed, so <c>install-ocr-languages.ps1</c> was not
    /// run.
    /// </summary>
    AlreadyInstalled,

    /// <summary>
    /// The install script printed <c>SOLMETO_INSTALL_LP_LOW_DISK</c> before the disk-space
    /// check completed. No files were changed. The user must free disk space before
    /// retrying; no rollback is required.
    /// </summary>
    InsufficientDiskSpace,
}
