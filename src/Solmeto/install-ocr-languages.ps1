<#
.SYNOPSIS
    Adds or removes the Windows OCR capability of each given language.

.DESCRIPTION
    Run elevated by LanguagePackService. While installing it writes "index/total tag percent"
    (for example "2/3 ja-JP 0") to the progress file. At the end it writes a JSON array of
    {Language, Status, Error} to ocr-language-install.log in the folder of the progress file
    (or of this script when no progress file is given). Status is "Installed", "Removed" or
    "Failed"; the app reads the Error of the "Failed" entries.

.EXAMPLE
    install-ocr-languages.ps1 -Languages "de-DE,ja-JP" -ProgressFile "C:\...\ocr-progress.txt"
    install-ocr-languages.ps1 -Languages "de-DE" -Action Uninstall
#>
param(
    [Parameter(Mandatory = $true)]
    [string]$Languages,

    [string]$ProgressFile = "",

    [ValidateSet("Install", "Uninstall")]
    [string]$Action = "Install"
)

$ErrorActionPreference = "Stop"

# The OCR capability names use the region form for Chinese, not the script subtag.
$capabilityTags = @{ "zh-Hans-CN" = "zh-CN" }

function Write-ProgressLine([string]$line) {
    if (-not $ProgressFile) { return }
    # The app polls this file; a momentary lock only skips one update.
    try { [System.IO.File]::WriteAllText($ProgressFile, $line) } catch { }
}

$tags = @($Languages.Split(",") | ForEach-Object { $_.Trim() } | Where-Object { $_ })
$results = @()

for ($i = 0; $i -lt $tags.Count; $i++) {
    $tag = $tags[$i]
    $position = "$($i + 1)/$($tags.Count) $tag"
    Write-ProgressLine "$position 0"

    $capTag = if ($capabilityTags.ContainsKey($tag)) { $capabilityTags[$tag] } else { $tag }
    $name = "Language.OCR~~~$capTag~0.0.1.0"
    try {
        $capability = Get-WindowsCapability -Online -Name $name
        if (-not $capability) { throw "Windows offers no OCR capability named '$name'." }

        if ($Action -eq "Install") {
            if ($capability.State -ne "Installed") {
                Add-WindowsCapability -Online -Name $name | Out-Null
            }
            $status = "Installed"
        }
        else {
            if ($capability.State -eq "Installed") {
                Remove-WindowsCapability -Online -Name $name | Out-Null
            }
            $status = "Removed"
        }
        $results += [pscustomobject]@{ Language = $tag; Status = $status; Error = $null }
    }
    catch {
        $results += [pscustomobject]@{ Language = $tag; Status = "Failed"; Error = $_.Exception.Message }
    }

    Write-ProgressLine "$position 100"
}

$logFolder = if ($ProgressFile) { Split-Path -Parent $ProgressFile } else { $PSScriptRoot }
$logPath = Join-Path $logFolder "ocr-language-install.log"
# -InputObject keeps a one-element list as a JSON array.
$json = ConvertTo-Json -InputObject @($results) -Depth 3
[System.IO.File]::WriteAllText($logPath, $json)

if ($results | Where-Object { $_.Status -eq "Failed" }) { exit 1 }
exit 0
