# Stand-in for the PowerShellGet module (the PowerShell Gallery client), for the prerequisite checks of the
# project: Get-InstalledModule and Install-Module. Nothing can be downloaded here, so the "installed" modules
# are the modules of the stand-in module folders (the folders of $env:O365_STANDIN_MODULES, separated like PATH,
# else <stand-in root>/modules, the root being $env:O365_STANDIN_ROOT or two folders above this module's folder),
# except this one. A module is a folder <Name> holding <Name>.psd1, directly or in a version folder
# (<Name>/<version>/<Name>.psd1); its version is the manifest's ModuleVersion. Removing a module's folder
# "uninstalls" it.
#   Get-InstalledModule [-Name] [-RequiredVersion] [-MinimumVersion] [-MaximumVersion] [-AllVersions]: one object
#     per module (Name, Version as a string, Type, Description, Author, CompanyName, Repository,
#     InstalledLocation); a name with no match writes PowerShellGet's "No match was found ..." error.
#   Install-Module -Name [-RequiredVersion] [-MinimumVersion] [-MaximumVersion] [-Force] [-Scope] ...: succeeds
#     without output when such a module is already there. Else it installs the module from the gallery: the module
#     folders of $env:O365_STANDIN_GALLERY (separated like PATH), else <stand-in root>/modules. The gallery holds its
#     modules in every version: the module's files are copied to <first installed module folder>/<Name>/<version>/,
#     the version being -RequiredVersion, else the manifest's, and the copy's manifest states that version. A module
#     the gallery lacks writes the gallery's "No match was found for the specified search criteria and module
#     name ..." error.

Set-StrictMode -Off

function Get-StandInModuleFolders([string]$Variable = 'O365_STANDIN_MODULES') {
    $folders = [System.Environment]::GetEnvironmentVariable($Variable)
    if ($folders) {
        return @($folders -split [regex]::Escape([string][System.IO.Path]::PathSeparator) | Where-Object { $_ })
    }
    $root = if ($env:O365_STANDIN_ROOT) { $env:O365_STANDIN_ROOT } else { [System.IO.Path]::GetFullPath((Join-Path $PSScriptRoot '../..')) }
    return @(Join-Path $root 'modules')
}

function Get-StandInModules([string[]]$Folders = (Get-StandInModuleFolders)) {
    foreach ($folder in $Folders) {
        if (-not (Test-Path -LiteralPath $folder -PathType Container)) { continue }
        foreach ($moduleFolder in Get-ChildItem -LiteralPath $folder -Directory) {
            $name = $moduleFolder.Name
            if ($name -ieq 'PowerShellGet') { continue }
            $manifests = @(Join-Path $moduleFolder.FullName "$name.psd1") +
                @(Get-ChildItem -LiteralPath $moduleFolder.FullName -Directory | ForEach-Object { Join-Path $_.FullName "$name.psd1" })
            foreach ($manifest in $manifests) {
                if (-not (Test-Path -LiteralPath $manifest -PathType Leaf)) { continue }
                try { $data = Import-PowerShellDataFile -LiteralPath $manifest } catch { continue }
                [pscustomobject][ordered]@{
                    Name              = $name
                    Version           = [string]$data.ModuleVersion
                    Type              = 'Module'
                    Description       = [string]$data.Description
                    Author            = [string]$data.Author
                    CompanyName       = [string]$data.CompanyName
                    Repository        = 'PSGallery'
                    InstalledLocation = Split-Path -Parent $manifest
                }
            }
        }
    }
}

function ConvertTo-ModuleVersion([string]$Text) {
    $version = $null
    if ([version]::TryParse(($Text -replace '-.*$', ''), [ref]$version)) { return $version }
    return [version]'0.0'
}

function Test-ModuleVersion($Module, [string]$RequiredVersion, [string]$MinimumVersion, [string]$MaximumVersion) {
    $version = ConvertTo-ModuleVersion $Module.Version
    if ($RequiredVersion -and $version -ne (ConvertTo-ModuleVersion $RequiredVersion)) { return $false }
    if ($MinimumVersion -and $version -lt (ConvertTo-ModuleVersion $MinimumVersion)) { return $false }
    if ($MaximumVersion -and $version -gt (ConvertTo-ModuleVersion $MaximumVersion)) { return $false }
    return $true
}

function Get-InstalledModule {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0, ValueFromPipelineByPropertyName = $true)][string[]]$Name,
        [string]$MinimumVersion,
        [string]$RequiredVersion,
        [string]$MaximumVersion,
        [switch]$AllVersions,
        [switch]$AllowPrerelease
    )
    $modules = @(Get-StandInModules | Where-Object { Test-ModuleVersion $_ $RequiredVersion $MinimumVersion $MaximumVersion })
    if (-not $Name) { $Name = @('*') }
    foreach ($pattern in $Name) {
        $found = @($modules | Where-Object { $_.Name -like $pattern } | Sort-Object Name, @{ Expression = { ConvertTo-ModuleVersion $_.Version }; Descending = $true })
        if (-not $AllVersions) { $found = @($found | Group-Object Name | ForEach-Object { $_.Group[0] }) }
        if ($found.Count -eq 0 -and -not [System.Management.Automation.WildcardPattern]::ContainsWildcardCharacters($pattern)) {
            $exception = [System.Exception]::new("No match was found for the specified search criteria and module names '$pattern'.")
            $PSCmdlet.WriteError([System.Management.Automation.ErrorRecord]::new($exception, 'NoMatchFound,Microsoft.PowerShell.PackageManagement.Cmdlets.GetPackage', 'ObjectNotFound', $pattern))
            continue
        }
        $found
    }
}

function Install-Module {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory = $true, Position = 0)][string[]]$Name,
        [string]$MinimumVersion,
        [string]$RequiredVersion,
        [string]$MaximumVersion,
        [string[]]$Repository,
        [ValidateSet('CurrentUser', 'AllUsers')][string]$Scope,
        [switch]$Force,
        [switch]$AllowClobber,
        [switch]$SkipPublisherCheck,
        [switch]$AllowPrerelease,
        [switch]$AcceptLicense,
        [switch]$PassThru
    )
    $modules = @(Get-StandInModules)
    foreach ($moduleName in $Name) {
        $found = @($modules | Where-Object { $_.Name -ieq $moduleName -and (Test-ModuleVersion $_ $RequiredVersion $MinimumVersion $MaximumVersion) })
        if ($found.Count -eq 0) {
            $source = @(Get-StandInModules (Get-StandInModuleFolders 'O365_STANDIN_GALLERY') | Where-Object { $_.Name -ieq $moduleName })
            if ($source.Count -eq 0) {
                $exception = [System.Exception]::new("No match was found for the specified search criteria and module name '$moduleName'. Try Get-PSRepository to see all available registered module repositories.")
                $PSCmdlet.WriteError([System.Management.Automation.ErrorRecord]::new($exception, 'NoMatchFoundForCriteria,Microsoft.PowerShell.PackageManagement.Cmdlets.InstallPackage', 'ObjectNotFound', $moduleName))
                continue
            }
            $version = if ($RequiredVersion) { $RequiredVersion } else { $source[0].Version }
            $target = Join-Path (Join-Path @(Get-StandInModuleFolders)[0] $source[0].Name) $version
            New-Item -ItemType Directory -Path $target -Force | Out-Null
            Get-ChildItem -LiteralPath $source[0].InstalledLocation -File | Copy-Item -Destination $target -Force
            $manifest = Join-Path $target "$($source[0].Name).psd1"
            $text = (Get-Content -LiteralPath $manifest -Raw) -replace "(?m)^(\s*ModuleVersion\s*=\s*)'[^']*'", "`${1}'$version'"
            [System.IO.File]::WriteAllText($manifest, $text)
            $found = @(Get-StandInModules | Where-Object { $_.Name -ieq $moduleName -and $_.Version -eq $version })
        }
        if ($PassThru) { $found[0] }
    }
}

Export-ModuleMember -Function 'Get-InstalledModule', 'Install-Module'
