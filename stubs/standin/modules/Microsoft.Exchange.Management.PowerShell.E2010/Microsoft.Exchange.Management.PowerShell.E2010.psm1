# Stand-in for the Exchange Management Shell snap-in of Exchange Server 2010 to 2016
# (Microsoft.Exchange.Management.PowerShell.E2010), which MonadMgrDll adds for Exchange 2010 and later: the
# cmdlets that MWInvoke runs, for the Exchange 2010 and later servers of <O365_STANDIN_ROOT>/exchange-onprem.json.
# These versions have no storage groups, so the storage group cmdlets and Exchange 2007's form of
# New-MailboxDatabase are not here. The cmdlets are in ../ExchangeOnPrem.ps1.
$script:Generation = 2010
. (Join-Path $PSScriptRoot '..' 'ExchangeOnPrem.ps1')

Export-ModuleMember -Function Get-ExchangeServer, Get-MailboxDatabase, Get-PublicFolderDatabase, Set-MailboxDatabase,
    Set-PublicFolderDatabase, Mount-Database, Dismount-Database, Remove-MailboxDatabase, Get-MailboxStatistics,
    Restore-Mailbox, New-Mailbox, Enable-Mailbox, Get-User, New-MailUser, Disable-MailUser
