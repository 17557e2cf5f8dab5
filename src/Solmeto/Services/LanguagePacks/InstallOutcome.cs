namespace Solmeto.Services.LanguagePacks;

/// <summary>
/// Categorises every observable end state of <see cref="IInstallLanguagePackUseCase.InstallAsync"/>
/// so the web layer can pick the matching SSE event without re-deriving the branching rules.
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
    /// <c>LP-Setup.ps1</c> exited 0 and printed one of the three "already installed"
    /// strings. Maps to the <c>already-configured</c> terminal SSE event.
    /// </summary>
    AlreadyInstalled,

    /// <summary>
    /// The install script printed <c>SOLMETO_INSTALL_LP_LOW_DISK</c> before the disk-space
    /// check completed. No files were changed. The user must free disk space before
    /// retrying; no rollback is required.
    /// </summary>
    InsufficientDiskSpace,
}
