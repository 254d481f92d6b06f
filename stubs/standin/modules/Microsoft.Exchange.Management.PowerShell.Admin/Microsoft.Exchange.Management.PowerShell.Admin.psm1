# Stand-in for Exchange Server 2007's Exchange Management Shell snap-in (Microsoft.Exchange.Management.PowerShell.Admin),
# which MonadMgrDll adds for Exchange 2007: the cmdlets that MWInvoke runs, storage groups and recovery storage
# groups included, for the Exchange 2007 servers of <O365_STANDIN_ROOT>/exchange-onprem.json. The cmdlets are in
# ../ExchangeOnPrem.ps1.
$script:Generation = 2007
. (Join-Path $PSScriptRoot '..' 'ExchangeOnPrem.ps1')

Export-ModuleMember -Function Get-ExchangeServer, Get-MailboxDatabase, Get-PublicFolderDatabase, Set-MailboxDatabase,
    Set-PublicFolderDatabase, Mount-Database, Dismount-Database, New-MailboxDatabase, Remove-MailboxDatabase,
    Get-StorageGroup, New-StorageGroup, Remove-StorageGroup, Get-StorageGroupCopyStatus, Get-MailboxStatistics,
    Restore-Mailbox, New-Mailbox, Enable-Mailbox, Get-User, New-MailUser, Disable-MailUser
