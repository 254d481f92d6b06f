# Stand-in for the PowerShellGet module (the PowerShell Gallery client): only the installed-module query and the
# install command that the project runs. See PowerShellGet.psm1.
@{
    RootModule        = 'PowerShellGet.psm1'
    ModuleVersion     = '2.2.5'
    GUID              = '5f540d5f-ba82-44c9-8d6e-ea10200f3fdb'
    Author            = 'Pellara'
    CompanyName       = 'Pellara'
    Description       = 'Stand-in for PowerShellGet: the stand-in module folders are the installed modules and the gallery.'
    PowerShellVersion = '5.1'
    FunctionsToExport = @('Get-InstalledModule', 'Install-Module')
    CmdletsToExport   = @()
    AliasesToExport   = @()
    VariablesToExport = @()
}
