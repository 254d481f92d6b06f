# Stand-in for the ExchangeOnlineManagement module (Exchange Online PowerShell V2) and the cmdlets of the
# Exchange Online remote PowerShell endpoint (outlook.office365.com/PowerShell-LiveID). It works on the
# stand-in tenant's tenant.json; see ExchangeOnlineManagement.psm1.
@{
    RootModule        = 'ExchangeOnlineManagement.psm1'
    ModuleVersion     = '2.0.5'
    GUID              = '917bac1e-d32d-4870-b44c-8fbdcfe0b987'
    Author            = 'Pellara'
    CompanyName       = 'Pellara'
    Description       = 'Stand-in for Exchange Online PowerShell, working on the stand-in tenant (tenant.json).'
    PowerShellVersion = '5.1'
    FunctionsToExport = @(
        'Connect-ExchangeOnline', 'Disconnect-ExchangeOnline',
        'Get-Mailbox', 'Get-MailboxStatistics', 'Get-Recipient', 'Get-User', 'Get-PublicFolder', 'New-Mailbox',
        'Get-UnifiedGroupLinks', 'Get-DistributionGroup', 'Get-DistributionGroupMember',
        'Get-ManagementRoleAssignment', 'New-ManagementRoleAssignment', 'Get-RoleGroupMember', 'Add-RoleGroupMember'
    )
    CmdletsToExport   = @()
    AliasesToExport   = @()
    VariablesToExport = @()
}
