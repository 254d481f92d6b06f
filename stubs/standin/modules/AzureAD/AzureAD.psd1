# Stand-in for the AzureAD module (Azure Active Directory PowerShell for Graph). It works on the stand-in
# tenant's tenant.json; see AzureAD.psm1.
@{
    RootModule        = 'AzureAD.psm1'
    ModuleVersion     = '2.0.2.140'
    GUID              = 'ed99ca52-00d5-498c-93be-51d9d4436aa2'
    Author            = 'Pellara'
    CompanyName       = 'Pellara'
    Description       = 'Stand-in for Azure Active Directory PowerShell, working on the stand-in tenant (tenant.json).'
    PowerShellVersion = '5.1'
    FunctionsToExport = @(
        'Connect-AzureAD', 'Disconnect-AzureAD',
        'Get-AzureADDomain', 'Get-AzureADTenantDetail',
        'Get-AzureADUser', 'Get-AzureADUserLicenseDetail', 'Get-AzureADSubscribedSku',
        'Get-AzureADGroup', 'Get-AzureADMSGroup', 'Get-AzureADGroupMember',
        'Get-AzureADMSDeletedGroup', 'Restore-AzureADMSDeletedDirectoryObject',
        'Get-AzureADApplication', 'New-AzureADApplication', 'Set-AzureADApplication', 'Remove-AzureADApplication',
        'Get-AzureADApplicationKeyCredential', 'New-AzureADApplicationKeyCredential',
        'Get-AzureADServicePrincipal', 'New-AzureADServicePrincipal',
        'New-AzureADServiceAppRoleAssignment', 'Get-AzureADServiceAppRoleAssignedTo'
    )
    CmdletsToExport   = @()
    AliasesToExport   = @()
    VariablesToExport = @()
}
