# Stand-in for the ExchangeOnlineManagement module (Exchange Online PowerShell V2, version 2.0.5) and for the
# cmdlets that the Exchange Online remote PowerShell endpoint (https://outlook.office365.com/PowerShell-LiveID)
# serves once connected. Exchange Online cannot be reached here, so these functions answer from the stand-in
# tenant: tenant.json in $env:O365_STANDIN_ROOT (else two folders above this module's folder).
#
# Sign-in (Connect-ExchangeOnline):
#   -Credential: the user principal name must be a user of tenant.json with that password and not disabled
#     (`enabled: false`). With -ConnectionUri (the remote runspace that System.Management.Automation opens with
#     WSManConnectionInfo) a refusal is "Access is denied.", as the WinRM endpoint answers Basic authentication;
#     without it the refusal is the Azure AD sign-in error (AADSTS50126 and the like, with "invalid_grant").
#   -AppId with -Certificate, -CertificateFilePath/-CertificatePassword or -CertificateThumbprint (the CurrentUser\My
#     store), and -Organization: the certificate must open (a wrong password is refused), then the application signs
#     in with it at the sign-in stand-in (stubs/SignInService, reached as login.microsoftonline.com through the proxy
#     of the process): a client-credentials token request for https://outlook.office365.com with a certificate
#     assertion, which the stand-in checks against the `applications` of tenant.json (the organization names the
#     tenant, the application is in it, the certificate is registered for it). Its refusal is the error
#     "<error>: AADSTS...". An application connects as an administrator.
# Until a connection is made, the service cmdlets do not exist, as in the real module: they fail with
# CommandNotFoundException ("The term '<name>' is not recognized ..."). A user who is not an administrator
# (`isAdmin` not true) sees only his own mailbox in Get-Mailbox/Get-MailboxStatistics, and the administrator
# cmdlets (Get-PublicFolder, New-Mailbox, the role cmdlets) do not exist for him either.
#
# The directory, as Exchange Online shows it:
#   - mailboxes: the `mailboxes` of tenant.json. Guid is the mailbox's `guid`; ExchangeGuid (= MailboxGuid of
#     Get-MailboxStatistics) and ArchiveGuid are derived from it (MD5 of "exchange:<guid>" / "archive:<guid>").
#     Name and Alias are the local part of the user principal name (else of the address); a public folder
#     mailbox's Name is its display name. A group mailbox whose group is deleted is not shown.
#   - users (Get-User): the users of tenant.json (RecipientTypeDetails UserMailbox when a mailbox has their user
#     principal name, else User) and the shared, room and equipment mailboxes (their accounts are disabled).
#   - groups: a mail-enabled group that is not Unified is a distribution group (MailUniversalDistributionGroup,
#     or MailUniversalSecurityGroup when security-enabled); a Unified group is reached through
#     Get-UnifiedGroupLinks and its group mailbox.
#   - public folders: a fresh hierarchy, only the root folder "\" (IPM_SUBTREE), held by the first public folder
#     mailbox.
#   - role groups and management role assignments: optional keys `roleGroups` ([{name, members: [user principal
#     names]}]) and `roleAssignments` ([{name, role, user}]) of tenant.json; without them the built-in role
#     groups exist with the administrators in "Organization Management". New-ManagementRoleAssignment and
#     Add-RoleGroupMember write them; New-Mailbox adds a user and a mailbox. Writes keep every other key.
# Strings that the real service never returns as null (addresses, names) are empty strings here.

Set-StrictMode -Off

# The connection lives in the runspace, not in the module, so that it outlasts `Import-Module -Force` (which the
# callers run after connecting) as the real module's imported remote commands do.
$script:ConnectionVariable = '__StandInExchangeOnlineConnection'

function Get-Connection { return (Get-Variable -Name $script:ConnectionVariable -Scope Global -ValueOnly -ErrorAction Ignore) }

function Set-Connection($Value) { Set-Variable -Name $script:ConnectionVariable -Scope Global -Value $Value }

$script:NotRecognized = "The term '{0}' is not recognized as the name of a cmdlet, function, script file, or operable program. Check the spelling of the name, or if a path was included, verify that the path is correct and try again."

$script:KnownRecipientTypeDetails = @(
    'UserMailbox', 'SharedMailbox', 'RoomMailbox', 'EquipmentMailbox', 'GroupMailbox', 'PublicFolderMailbox',
    'LinkedMailbox', 'TeamMailbox', 'DiscoveryMailbox', 'SchedulingMailbox', 'LegacyMailbox', 'User', 'DisabledUser',
    'MailUser', 'GuestMailUser', 'MailContact', 'MailUniversalDistributionGroup', 'MailUniversalSecurityGroup',
    'MailNonUniversalGroup', 'RoomList', 'DynamicDistributionGroup', 'UniversalDistributionGroup', 'UniversalSecurityGroup')

$script:BuiltInRoleGroups = @('Organization Management', 'Discovery Management', 'Recipient Management',
    'View-Only Organization Management', 'Compliance Management', 'Records Management', 'Help Desk')

$script:KnownRoles = @('ApplicationImpersonation', 'Mailbox Search', 'Mailbox Import Export', 'Mail Recipients',
    'Mail Recipient Creation', 'Legal Hold', 'View-Only Recipients', 'View-Only Configuration', 'Organization Management',
    'Role Management', 'Distribution Groups', 'Public Folders', 'Retention Management', 'Reset Password', 'User Options')

#region stand-in tenant file

function Get-StandInRoot {
    if ($env:O365_STANDIN_ROOT) { return $env:O365_STANDIN_ROOT }
    return [System.IO.Path]::GetFullPath((Join-Path $PSScriptRoot '../..'))
}

function Read-Tenant {
    $path = Join-Path (Get-StandInRoot) 'tenant.json'
    if (-not (Test-Path -LiteralPath $path)) { throw "The stand-in tenant file '$path' does not exist." }
    $tenant = Get-Content -LiteralPath $path -Raw | ConvertFrom-Json -AsHashtable
    foreach ($key in 'domains', 'users', 'groups', 'mailboxes', 'skus') {
        if ($null -eq $tenant[$key]) { $tenant[$key] = @() }
    }
    return $tenant
}

function Save-Tenant([System.Collections.IDictionary]$Tenant) {
    $path = Join-Path (Get-StandInRoot) 'tenant.json'
    $json = ConvertTo-Json -InputObject $Tenant -Depth 32
    $temporary = "$path.$PID.tmp"
    [System.IO.File]::WriteAllText($temporary, $json + "`n", [System.Text.UTF8Encoding]::new($false))
    Move-Item -LiteralPath $temporary -Destination $path -Force
}

function New-DerivedGuid([string]$Seed) {
    $hash = [System.Security.Cryptography.MD5]::HashData([System.Text.Encoding]::UTF8.GetBytes($Seed))
    $hash[6] = ($hash[6] -band 0x0f) -bor 0x30
    $hash[8] = ($hash[8] -band 0x3f) -bor 0x80
    return [guid]::new($hash)
}

function Get-LocalPart([string]$Address) {
    if ([string]::IsNullOrEmpty($Address)) { return '' }
    return ($Address -split '@', 2)[0]
}

function Get-DomainPart([string]$Address) {
    if ([string]::IsNullOrEmpty($Address) -or $Address -notmatch '@') { return '' }
    return ($Address -split '@', 2)[1]
}

function Test-TenantDomain($Tenant, [string]$Domain) {
    foreach ($d in $Tenant.domains) { if ($d.name -ieq $Domain) { return $true } }
    return $false
}

function Find-TenantUser($Tenant, [string]$UserPrincipalName) {
    foreach ($u in $Tenant.users) { if ($u.userPrincipalName -and $u.userPrincipalName -ieq $UserPrincipalName) { return $u } }
    return $null
}

# 'Ok', 'UnknownDomain', 'NoUser', 'BadPassword' or 'Disabled'.
function Test-SignIn($Tenant, [string]$UserPrincipalName, [string]$Password) {
    $user = Find-TenantUser $Tenant $UserPrincipalName
    if (-not $user) {
        if (-not (Test-TenantDomain $Tenant (Get-DomainPart $UserPrincipalName))) { return 'UnknownDomain' }
        return 'NoUser'
    }
    if ($user.password -cne $Password) { return 'BadPassword' }
    if ($user.enabled -eq $false) { return 'Disabled' }
    return 'Ok'
}

#endregion

#region errors and the connection

function New-ErrorRecord([string]$Message, [string]$ErrorId, [System.Management.Automation.ErrorCategory]$Category, $Target, [string]$ExceptionType = 'System.InvalidOperationException') {
    $exception = New-Object -TypeName $ExceptionType -ArgumentList $Message
    return [System.Management.Automation.ErrorRecord]::new($exception, $ErrorId, $Category, $Target)
}

# The command does not exist for this connection (not connected, or not allowed to the signed-in user).
function Stop-NotRecognized([string]$Name) {
    $exception = [System.Management.Automation.CommandNotFoundException]::new(($script:NotRecognized -f $Name))
    throw [System.Management.Automation.ErrorRecord]::new($exception, 'CommandNotFoundException', 'ObjectNotFound', $Name)
}

function Assert-Connection([string]$Name, [switch]$Administrator) {
    $connection = Get-Connection
    if (-not $connection) { Stop-NotRecognized $Name }
    if ($Administrator -and -not $connection.IsAdmin) { Stop-NotRecognized $Name }
}

function Get-ServerName {
    return 'DM6PR01MB0001.namprd01.prod.outlook.com'
}

function Write-ObjectNotFound($Cmdlet, [string]$Identity, [string]$ErrorId = 'ManagementObjectNotFoundException') {
    $message = "The operation couldn't be performed because object '$Identity' couldn't be found on '$(Get-ServerName)'."
    $Cmdlet.WriteError((New-ErrorRecord $message $ErrorId 'NotSpecified' $Identity))
}

function Stop-SignIn([string]$Message) {
    throw (New-ErrorRecord $Message 'Connect-ExchangeOnline' 'AuthenticationError' $null 'System.UnauthorizedAccessException')
}

function Get-SignInMessage([string]$Result, [string]$UserPrincipalName) {
    $trace = "Trace ID: $([guid]::NewGuid())`r`nCorrelation ID: $([guid]::NewGuid())`r`nTimestamp: $([DateTime]::UtcNow.ToString('yyyy-MM-dd HH:mm:ss'))Z"
    switch ($Result) {
        'UnknownDomain' { return "unknown_user_type: Unknown User Type. The user realm of '$UserPrincipalName' is not known to Azure Active Directory." }
        'NoUser' { return "AADSTS50034: The user account $UserPrincipalName does not exist in the directory. To sign into this application, the account must be added to the directory.`r`n${trace}: invalid_grant" }
        'Disabled' { return "AADSTS50057: The user account is disabled.`r`n${trace}: invalid_grant" }
        default { return "AADSTS50126: Error validating credentials due to invalid username or password.`r`n${trace}: invalid_grant" }
    }
}

# Signs an application in with its certificate at the sign-in stand-in (login.microsoftonline.com through the proxy
# of the process), as MSAL does: a client-credentials token request with a certificate assertion (RS256). Gives the
# access token; a refusal throws "<error>: <error_description>" (AADSTS...).
function Request-AppToken($Certificate, [string]$AppId, [string]$Tenant, [string]$Resource) {
    $base64Url = { param([byte[]]$Bytes) [Convert]::ToBase64String($Bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_') }
    $endpoint = "https://login.microsoftonline.com/$Tenant/oauth2/v2.0/token"
    $now = [DateTimeOffset]::UtcNow.ToUnixTimeSeconds()
    $header = [ordered]@{ alg = 'RS256'; typ = 'JWT'; x5t = (& $base64Url $Certificate.GetCertHash()) } | ConvertTo-Json -Compress
    $claims = [ordered]@{ aud = $endpoint; iss = $AppId; sub = $AppId; jti = [guid]::NewGuid().ToString(); nbf = $now; exp = $now + 600 } | ConvertTo-Json -Compress
    $unsigned = (& $base64Url ([Text.Encoding]::UTF8.GetBytes($header))) + '.' + (& $base64Url ([Text.Encoding]::UTF8.GetBytes($claims)))
    $key = [System.Security.Cryptography.X509Certificates.RSACertificateExtensions]::GetRSAPrivateKey($Certificate)
    $signature = $key.SignData([Text.Encoding]::ASCII.GetBytes($unsigned), [System.Security.Cryptography.HashAlgorithmName]::SHA256, [System.Security.Cryptography.RSASignaturePadding]::Pkcs1)
    $body = @{
        grant_type = 'client_credentials'; client_id = $AppId; scope = "$Resource/.default"
        client_assertion_type = 'urn:ietf:params:oauth:client-assertion-type:jwt-bearer'; client_assertion = $unsigned + '.' + (& $base64Url $signature)
    }
    $response = Invoke-WebRequest -Method Post -Uri $endpoint -Body $body -SkipHttpErrorCheck -UseBasicParsing
    $answer = $response.Content | ConvertFrom-Json
    if ($response.StatusCode -ne 200) { throw "$($answer.error): $($answer.error_description)" }
    return $answer.access_token
}

#endregion

#region the directory as Exchange Online shows it

function Get-MailboxGroup($Tenant, $Mailbox) {
    if ($Mailbox.type -ne 'GroupMailbox') { return $null }
    foreach ($g in $Tenant.groups) { if ($g.mail -and $g.mail -ieq $Mailbox.address) { return $g } }
    return $null
}

function Test-MailboxVisible($Tenant, $Mailbox) {
    $group = Get-MailboxGroup $Tenant $Mailbox
    return -not ($group -and $group.deleted -eq $true)
}

function Get-MailboxUser($Tenant, $Mailbox) {
    if (-not $Mailbox.userPrincipalName) { return $null }
    return Find-TenantUser $Tenant $Mailbox.userPrincipalName
}

function Find-UserMailbox($Tenant, $User) {
    foreach ($m in $Tenant.mailboxes) {
        if ($m.userPrincipalName -and $m.userPrincipalName -ieq $User.userPrincipalName -and (Test-MailboxVisible $Tenant $m)) { return $m }
    }
    return $null
}

function Get-MailboxAlias($Mailbox) {
    if ($Mailbox.userPrincipalName) { return Get-LocalPart $Mailbox.userPrincipalName }
    return Get-LocalPart $Mailbox.address
}

function Get-MailboxName($Mailbox) {
    if ($Mailbox.type -eq 'PublicFolderMailbox' -and $Mailbox.displayName) { return $Mailbox.displayName }
    return Get-MailboxAlias $Mailbox
}

function ConvertTo-ExoMailbox($Tenant, $Mailbox) {
    $guid = [guid]$Mailbox.guid
    $user = Get-MailboxUser $Tenant $Mailbox
    $group = Get-MailboxGroup $Tenant $Mailbox
    $externalId = if ($user) { $user.id } elseif ($group) { $group.id } else { '' }
    $name = Get-MailboxName $Mailbox
    $archive = $Mailbox.archive -eq $true
    $recipientType = if ($Mailbox.type -eq 'GroupMailbox') { 'MailUniversalDistributionGroup' } else { 'UserMailbox' }
    $addresses = @("SMTP:$($Mailbox.address)")
    if ($Mailbox.userPrincipalName -and $Mailbox.userPrincipalName -ine $Mailbox.address) { $addresses += "smtp:$($Mailbox.userPrincipalName)" }
    [pscustomobject][ordered]@{
        Name                      = $name
        Alias                     = Get-MailboxAlias $Mailbox
        DisplayName               = [string]$Mailbox.displayName
        Identity                  = $name
        Id                        = $name
        Guid                      = $guid
        ExchangeGuid              = New-DerivedGuid "exchange:$guid"
        ExternalDirectoryObjectId = [string]$externalId
        PrimarySmtpAddress        = [string]$Mailbox.address
        WindowsEmailAddress       = [string]$Mailbox.address
        UserPrincipalName         = [string]$Mailbox.userPrincipalName
        MicrosoftOnlineServicesID = [string]$Mailbox.userPrincipalName
        EmailAddresses            = $addresses
        RecipientType             = $recipientType
        RecipientTypeDetails      = [string]$Mailbox.type
        ArchiveStatus             = if ($archive) { 'Active' } else { 'None' }
        ArchiveGuid               = if ($archive) { New-DerivedGuid "archive:$guid" } else { [guid]::Empty }
        ArchiveName               = if ($archive) { @("In-Place Archive - $($Mailbox.displayName)") } else { @() }
        IsMailboxEnabled          = $true
        IsValid                   = $true
        AccountDisabled           = ($Mailbox.type -in 'SharedMailbox', 'RoomMailbox', 'EquipmentMailbox') -or ($user -and $user.enabled -eq $false)
    }
}

function ConvertTo-ExoUser($Tenant, $User, $Mailbox) {
    if ($User) {
        $mailbox = Find-UserMailbox $Tenant $User
        $guid = if ($mailbox) { [guid]$mailbox.guid } else { [guid]$User.id }
        $address = if ($mailbox) { $mailbox.address } elseif ($User.mail) { $User.mail } else { '' }
        $displayName = $User.displayName
        $upn = $User.userPrincipalName
        $type = if ($mailbox) { 'UserMailbox' } else { 'User' }
        $disabled = $User.enabled -eq $false
        $externalId = $User.id
    }
    else {
        $guid = [guid]$Mailbox.guid
        $address = $Mailbox.address
        $displayName = $Mailbox.displayName
        $upn = $Mailbox.userPrincipalName
        $type = $Mailbox.type
        $disabled = $true
        $externalId = ''
    }
    $name = Get-LocalPart $(if ($upn) { $upn } else { $address })
    [pscustomobject][ordered]@{
        Name                      = $name
        DisplayName               = [string]$displayName
        Identity                  = $name
        Guid                      = $guid
        ExternalDirectoryObjectId = [string]$externalId
        UserPrincipalName         = [string]$upn
        MicrosoftOnlineServicesID = [string]$upn
        WindowsLiveID             = [string]$upn
        WindowsEmailAddress       = [string]$address
        RecipientType             = if ($type -eq 'User') { 'User' } else { 'UserMailbox' }
        RecipientTypeDetails      = $type
        AccountDisabled           = [bool]$disabled
        IsValid                   = $true
    }
}

function Get-GroupRecipientType($Group) {
    if ($Group.securityEnabled -eq $true) { return 'MailUniversalSecurityGroup' }
    return 'MailUniversalDistributionGroup'
}

function Test-DistributionGroup($Group) {
    return ($Group.mailEnabled -eq $true) -and ($Group.deleted -ne $true) -and -not (@($Group.groupTypes) -contains 'Unified')
}

function ConvertTo-ExoGroup($Group) {
    $name = [string]$Group.displayName
    $type = Get-GroupRecipientType $Group
    [pscustomobject][ordered]@{
        Name                      = $name
        Alias                     = Get-LocalPart $Group.mail
        DisplayName               = $name
        Identity                  = $name
        Id                        = $name
        Guid                      = New-DerivedGuid "recipient:$($Group.id)"
        ExternalDirectoryObjectId = [string]$Group.id
        PrimarySmtpAddress        = [string]$Group.mail
        WindowsEmailAddress       = [string]$Group.mail
        EmailAddresses            = @("SMTP:$($Group.mail)")
        RecipientType             = $type
        RecipientTypeDetails      = $type
        GroupType                 = if ($Group.securityEnabled -eq $true) { 'Universal, SecurityEnabled' } else { 'Universal' }
        IsValid                   = $true
    }
}

# A group member as a recipient of Exchange Online; $null when it is not one.
function ConvertTo-ExoMember($Tenant, [string]$MemberId) {
    foreach ($u in $Tenant.users) {
        if ($u.id -ieq $MemberId) {
            $mailbox = Find-UserMailbox $Tenant $u
            $recipient = ConvertTo-ExoUser $Tenant $u $null
            $recipient | Add-Member -NotePropertyName PrimarySmtpAddress -NotePropertyValue ([string]$(if ($mailbox) { $mailbox.address } else { $u.mail }))
            return $recipient
        }
    }
    foreach ($g in $Tenant.groups) {
        if ($g.id -ieq $MemberId -and (Test-DistributionGroup $g)) { return ConvertTo-ExoGroup $g }
    }
    return $null
}

function Get-IdentityKeys($Object) {
    $keys = @()
    foreach ($name in 'Guid', 'ExchangeGuid', 'ExternalDirectoryObjectId', 'PrimarySmtpAddress', 'UserPrincipalName', 'Alias', 'Name', 'DisplayName', 'Identity') {
        $value = $Object.$name
        if ($null -ne $value -and "$value" -ne '') { $keys += "$value" }
    }
    foreach ($address in @($Object.EmailAddresses)) { if ($address) { $keys += ($address -replace '^smtp:', '') } }
    return $keys
}

# The identity as the caller gave it: a string, a GUID or an object (from the pipeline) with identity properties.
function Get-IdentityText($Identity) {
    if ($null -eq $Identity) { return $null }
    $base = if ($Identity -is [System.Management.Automation.PSObject]) { $Identity.PSObject.BaseObject } else { $Identity }
    if ($base -is [string] -or $base -is [guid]) { return "$base" }
    foreach ($name in 'ExchangeGuid', 'Guid', 'PrimarySmtpAddress', 'Identity', 'Name') {
        $value = $Identity.$name
        if ($null -ne $value -and "$value" -ne '') { return "$value" }
    }
    return "$Identity"
}

function Test-Identity($Object, [string]$Identity) {
    if ([string]::IsNullOrEmpty($Identity)) { return $true }
    foreach ($key in Get-IdentityKeys $Object) { if ($key -ieq $Identity) { return $true } }
    return $false
}

function Test-SignedInUser($Object) {
    $connection = Get-Connection
    if (-not $connection -or $connection.IsAdmin) { return $true }
    return ($Object.UserPrincipalName -and $Object.UserPrincipalName -ieq $connection.UserPrincipalName)
}

function Get-ExoMailboxes($Tenant) {
    foreach ($m in $Tenant.mailboxes) {
        if (Test-MailboxVisible $Tenant $m) { ConvertTo-ExoMailbox $Tenant $m }
    }
}

function Get-ExoUsers($Tenant) {
    foreach ($u in $Tenant.users) { ConvertTo-ExoUser $Tenant $u $null }
    foreach ($m in $Tenant.mailboxes) {
        if ($m.type -in 'SharedMailbox', 'RoomMailbox', 'EquipmentMailbox' -and -not (Get-MailboxUser $Tenant $m)) { ConvertTo-ExoUser $Tenant $null $m }
    }
}

function Get-ExoRecipients($Tenant) {
    Get-ExoMailboxes $Tenant
    foreach ($g in $Tenant.groups) { if (Test-DistributionGroup $g) { ConvertTo-ExoGroup $g } }
}

function Assert-RecipientTypeDetails($Cmdlet, [string[]]$Values) {
    foreach ($value in $Values) {
        if ($value -notin $script:KnownRecipientTypeDetails) {
            $message = "Cannot process argument transformation on parameter 'RecipientTypeDetails'. Cannot convert value `"$value`" to type `"Microsoft.Exchange.Data.Directory.Recipient.RecipientTypeDetails`". Error: `"Unable to match the identifier name $value to a valid enumerator name.`""
            $Cmdlet.ThrowTerminatingError((New-ErrorRecord $message 'ParameterArgumentTransformationError' 'InvalidData' $value 'System.ArgumentException'))
        }
    }
}

# Windows PowerShell's OPATH filter: comparisons (-eq -ne -like -notlike) of a property with a value, joined
# by -and, -or and -not, with parentheses; the outer braces of a script block are allowed.
function Get-FilterTokens([string]$Text) {
    $tokens = New-Object System.Collections.Generic.List[object]
    $i = 0
    while ($i -lt $Text.Length) {
        $c = $Text[$i]
        if ([char]::IsWhiteSpace($c) -or $c -eq '{' -or $c -eq '}') { $i++; continue }
        if ($c -eq '(' -or $c -eq ')') { $tokens.Add(@{ Kind = [string]$c; Text = [string]$c; At = $i }); $i++; continue }
        if ($c -eq '"' -or $c -eq "'") {
            $quote = $c; $start = $i; $i++
            $value = New-Object System.Text.StringBuilder
            while ($true) {
                if ($i -ge $Text.Length) { throw "Invalid filter syntax: unterminated string at position $($start + 1)." }
                if ($Text[$i] -eq $quote) {
                    if ($i + 1 -lt $Text.Length -and $Text[$i + 1] -eq $quote) { [void]$value.Append($quote); $i += 2; continue }
                    $i++; break
                }
                if ($quote -eq '"' -and $Text[$i] -eq '`' -and $i + 1 -lt $Text.Length) { [void]$value.Append($Text[$i + 1]); $i += 2; continue }
                [void]$value.Append($Text[$i]); $i++
            }
            $tokens.Add(@{ Kind = 'value'; Text = $value.ToString(); At = $start })
            continue
        }
        $start = $i
        while ($i -lt $Text.Length -and -not [char]::IsWhiteSpace($Text[$i]) -and $Text[$i] -notin '(', ')', '{', '}') { $i++ }
        $word = $Text.Substring($start, $i - $start)
        if ($word -match '^-(and|or|not|eq|ne|like|notlike)$') { $tokens.Add(@{ Kind = $word.ToLowerInvariant(); Text = $word; At = $start }) }
        elseif ($word -ieq '$null') { $tokens.Add(@{ Kind = 'value'; Text = $null; At = $start }) }
        elseif ($word -ieq '$true') { $tokens.Add(@{ Kind = 'value'; Text = 'True'; At = $start }) }
        elseif ($word -ieq '$false') { $tokens.Add(@{ Kind = 'value'; Text = 'False'; At = $start }) }
        else { $tokens.Add(@{ Kind = 'word'; Text = $word; At = $start }) }
    }
    return , $tokens
}

function ConvertFrom-Filter([string]$Text) {
    $state = @{ Tokens = (Get-FilterTokens $Text); Position = 0; Text = $Text }
    $tree = Read-FilterOr $state
    if ($state.Position -lt $state.Tokens.Count) { Stop-Filter $state }
    return $tree
}

function Stop-Filter($State) {
    $at = if ($State.Position -lt $State.Tokens.Count) { $State.Tokens[$State.Position].At + 1 } else { $State.Text.Length }
    throw "Invalid filter syntax. For a description of the filter parameter syntax see the command help.`r`n`"$($State.Text)`" at position $at."
}

function Read-FilterOr($State) {
    $left = Read-FilterAnd $State
    while ($State.Position -lt $State.Tokens.Count -and $State.Tokens[$State.Position].Kind -eq '-or') {
        $State.Position++
        $left = @{ Op = 'or'; Left = $left; Right = (Read-FilterAnd $State) }
    }
    return $left
}

function Read-FilterAnd($State) {
    $left = Read-FilterUnary $State
    while ($State.Position -lt $State.Tokens.Count -and $State.Tokens[$State.Position].Kind -eq '-and') {
        $State.Position++
        $left = @{ Op = 'and'; Left = $left; Right = (Read-FilterUnary $State) }
    }
    return $left
}

function Read-FilterUnary($State) {
    if ($State.Position -ge $State.Tokens.Count) { Stop-Filter $State }
    $token = $State.Tokens[$State.Position]
    if ($token.Kind -eq '-not') { $State.Position++; return @{ Op = 'not'; Left = (Read-FilterUnary $State) } }
    if ($token.Kind -eq '(') {
        $State.Position++
        $inner = Read-FilterOr $State
        if ($State.Position -ge $State.Tokens.Count -or $State.Tokens[$State.Position].Kind -ne ')') { Stop-Filter $State }
        $State.Position++
        return $inner
    }
    if ($token.Kind -ne 'word') { Stop-Filter $State }
    $State.Position++
    if ($State.Position + 1 -ge $State.Tokens.Count + 1) { Stop-Filter $State }
    $operator = $State.Tokens[$State.Position]
    if ($operator.Kind -notin '-eq', '-ne', '-like', '-notlike') { Stop-Filter $State }
    $State.Position++
    if ($State.Position -ge $State.Tokens.Count) { Stop-Filter $State }
    $value = $State.Tokens[$State.Position]
    if ($value.Kind -notin 'value', 'word') { Stop-Filter $State }
    $State.Position++
    return @{ Op = $operator.Kind.Substring(1); Property = $token.Text; Value = $value.Text }
}

function Test-Filter($Tree, $Object) {
    switch ($Tree.Op) {
        'or' { return (Test-Filter $Tree.Left $Object) -or (Test-Filter $Tree.Right $Object) }
        'and' { return (Test-Filter $Tree.Left $Object) -and (Test-Filter $Tree.Right $Object) }
        'not' { return -not (Test-Filter $Tree.Left $Object) }
    }
    $property = $Object.PSObject.Properties[$Tree.Property]
    $values = if ($property) { @($property.Value) } else { @($null) }
    if ($values.Count -eq 0) { $values = @($null) }
    $values = @($values | ForEach-Object { if ($null -eq $_) { $null } else { ("$_" -replace '^smtp:', '') } })
    $expected = $Tree.Value
    $match = $false
    foreach ($value in $values) {
        switch ($Tree.Op) {
            { $_ -in 'eq', 'ne' } { if (($null -eq $expected -and [string]::IsNullOrEmpty($value)) -or ($null -ne $expected -and $value -ieq $expected)) { $match = $true } }
            { $_ -in 'like', 'notlike' } { if ($null -ne $value -and $value -like $expected) { $match = $true } }
        }
    }
    if ($Tree.Op -in 'ne', 'notlike') { return -not $match }
    return $match
}

function Select-Filtered($Cmdlet, $Items, $Filter) {
    if ($null -eq $Filter -or "$Filter" -eq '') { return $Items }
    try { $tree = ConvertFrom-Filter "$Filter" }
    catch { $Cmdlet.ThrowTerminatingError((New-ErrorRecord $_.Exception.Message 'InvalidFilter' 'InvalidArgument' "$Filter" 'System.ArgumentException')) }
    foreach ($item in $Items) { if (Test-Filter $tree $item) { $item } }
}

# -ResultSize: a number or "Unlimited"; by default the first 1000, with the service's warning when there are more.
function Select-ResultSize($Cmdlet, $Items, $ResultSize) {
    $all = @($Items)
    if ("$ResultSize" -ieq 'Unlimited') { return $all }
    $limit = if ($null -eq $ResultSize -or "$ResultSize" -eq '') { 1000 } else { [int]"$ResultSize" }
    if ($all.Count -gt $limit) {
        if ($null -eq $ResultSize -or "$ResultSize" -eq '') {
            $Cmdlet.WriteWarning('By default, only the first 1000 items are returned. Use the ResultSize parameter to specify the number of items returned. To return all items, specify "-ResultSize Unlimited". Be aware that, depending on the actual number of items, returning all items can take a long time and consume a large amount of memory. Also, we don''t recommend storing the results in a variable. Instead, pipe the results to another task or script to perform batch changes.')
        }
        return $all[0..($limit - 1)]
    }
    return $all
}

# What a service cmdlet writes comes back as from Exchange Online's remote session: through PowerShell's serializer,
# so that a collection (EmailAddresses, FolderPath, ...) arrives as a deserialized ArrayList.
function ConvertTo-RemoteOutput {
    process { [System.Management.Automation.PSSerializer]::Deserialize([System.Management.Automation.PSSerializer]::Serialize($_)) }
}

function Format-ByteQuantifiedSize([long]$Bytes) {
    $invariant = [System.Globalization.CultureInfo]::InvariantCulture
    $units = 'B', 'KB', 'MB', 'GB', 'TB'
    $value = [double]$Bytes
    $unit = 0
    while ($value -ge 1024 -and $unit -lt $units.Count - 1) { $value /= 1024; $unit++ }
    $number = if ($unit -eq 0) { $Bytes.ToString($invariant) } else { [Math]::Round($value, 3).ToString($invariant) }
    return '{0} {1} ({2} bytes)' -f $number, $units[$unit], $Bytes.ToString('N0', $invariant)
}

#endregion

#region connection cmdlets

function Connect-ExchangeOnline {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0)][string]$ConnectionUri,
        [string]$AzureADAuthorizationEndpointUri,
        [string]$ExchangeEnvironmentName = 'O365Default',
        [object]$PSSessionOption,
        [switch]$BypassMailboxAnchoring,
        [string]$DelegatedOrganization,
        [string]$Prefix,
        [string[]]$CommandName,
        [string[]]$FormatTypeName,
        [string]$AppId,
        [System.Security.Cryptography.X509Certificates.X509Certificate2]$Certificate,
        [string]$CertificateFilePath,
        [System.Security.SecureString]$CertificatePassword,
        [string]$CertificateThumbprint,
        [System.Management.Automation.PSCredential]$Credential,
        [switch]$Device,
        [switch]$EnableErrorReporting,
        [switch]$InlineCredential,
        [string]$LogDirectoryPath,
        [string]$LogLevel,
        [string]$Organization,
        [int]$PageSize = 1000,
        [bool]$ShowBanner = $true,
        [bool]$ShowProgress = $false,
        [switch]$TrackPerformance,
        [bool]$UseMultithreading = $true,
        [string]$UserPrincipalName
    )
    $tenant = Read-Tenant
    $remote = -not [string]::IsNullOrEmpty($ConnectionUri)
    if ($remote) {
        $uri = $null
        if (-not [Uri]::TryCreate($ConnectionUri, [UriKind]::Absolute, [ref]$uri) -or
            $uri.Host -notin 'outlook.office365.com', 'ps.outlook.com', 'outlook.office.com' -or
            $uri.AbsolutePath -notmatch '^/powershell-liveid/?$') {
            throw 'The WinRM client cannot process the request because the server name cannot be resolved.'
        }
    }
    if ($Credential) {
        $upn = $Credential.UserName
        $result = Test-SignIn $tenant $upn $Credential.GetNetworkCredential().Password
        if ($result -ne 'Ok') {
            if ($remote) { throw 'Access is denied.' }
            Stop-SignIn (Get-SignInMessage $result $upn)
        }
        $user = Find-TenantUser $tenant $upn
        Set-Connection ([pscustomobject]@{
            UserPrincipalName = $user.userPrincipalName
            IsAdmin           = $user.isAdmin -eq $true
            AppId             = $null
            ConnectionUri     = $ConnectionUri
        })
        return
    }
    if ($remote) { throw 'Access is denied.' }
    if ($AppId -or $Certificate -or $CertificateFilePath -or $CertificateThumbprint) {
        if (-not $AppId) { throw 'AppId is required when signing in with a certificate.' }
        $certificate = $Certificate
        if ($CertificateFilePath) {
            if (-not (Test-Path -LiteralPath $CertificateFilePath)) { throw "Could not find file '$CertificateFilePath'." }
            try { $certificate = [System.Security.Cryptography.X509Certificates.X509Certificate2]::new($CertificateFilePath, $CertificatePassword) }
            catch { throw 'The specified network password is not correct.' }
        }
        elseif ($CertificateThumbprint) {
            $store = [System.Security.Cryptography.X509Certificates.X509Store]::new('My', 'CurrentUser')
            $store.Open('ReadOnly')
            $certificate = @($store.Certificates.Find('FindByThumbprint', $CertificateThumbprint, $false) | Where-Object { $_.HasPrivateKey })[0]
            $store.Close()
            if (-not $certificate) { throw "No certificate found for the given CertificateThumbprint '$CertificateThumbprint'." }
        }
        elseif (-not $Certificate) {
            throw 'Please provide a certificate (-Certificate, -CertificateFilePath or -CertificateThumbprint) with -AppId.'
        }
        try { $null = Request-AppToken $certificate $AppId $Organization 'https://outlook.office365.com' }
        catch { Stop-SignIn $_.Exception.Message }
        Set-Connection ([pscustomobject]@{
            UserPrincipalName = $null
            IsAdmin           = $true
            AppId             = $AppId
            ConnectionUri     = $null
        })
        return
    }
    throw 'No credentials were given: use -Credential, or -AppId with a certificate and -Organization (no interactive sign-in is possible here).'
}

function Disconnect-ExchangeOnline {
    [CmdletBinding()]
    param([switch]$Confirm)
    Remove-Variable -Name $script:ConnectionVariable -Scope Global -ErrorAction Ignore
}

#endregion

#region mailboxes, users, recipients

function Get-Mailbox {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0, ValueFromPipelineByPropertyName = $true)][object]$Identity,
        [object]$ResultSize,
        [string[]]$RecipientTypeDetails,
        [switch]$PublicFolder,
        [switch]$GroupMailbox,
        [switch]$Archive,
        [object]$Filter,
        [string]$Anr
    )
    process {
        Assert-Connection 'Get-Mailbox'
        if ($RecipientTypeDetails) { Assert-RecipientTypeDetails $PSCmdlet $RecipientTypeDetails }
        $tenant = Read-Tenant
        $all = @(Get-ExoMailboxes $tenant)
        if ($PublicFolder) { $types = @('PublicFolderMailbox') }
        elseif ($GroupMailbox) { $types = @('GroupMailbox') }
        elseif ($RecipientTypeDetails) { $types = $RecipientTypeDetails }
        else { $types = @('UserMailbox', 'SharedMailbox', 'RoomMailbox', 'EquipmentMailbox') }
        $id = Get-IdentityText $Identity
        $found = @($all | Where-Object { $_.RecipientTypeDetails -in $types -and (Test-Identity $_ $id) -and (Test-SignedInUser $_) })
        if ($Archive) { $found = @($found | Where-Object { $_.ArchiveStatus -eq 'Active' }) }
        if ($Anr) { $found = @($found | Where-Object { $_.Name -like "$Anr*" -or $_.DisplayName -like "$Anr*" -or $_.PrimarySmtpAddress -like "$Anr*" }) }
        $found = @(Select-Filtered $PSCmdlet $found $Filter)
        if ($id -and $found.Count -eq 0) { Write-ObjectNotFound $PSCmdlet $id; return }
        Select-ResultSize $PSCmdlet $found $ResultSize | ConvertTo-RemoteOutput
    }
}

function Get-MailboxStatistics {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0, ValueFromPipeline = $true)][object]$Identity,
        [switch]$Archive,
        [switch]$IncludeSoftDeletedRecipients
    )
    process {
        Assert-Connection 'Get-MailboxStatistics'
        $tenant = Read-Tenant
        $id = Get-IdentityText $Identity
        if (-not $id) { $PSCmdlet.ThrowTerminatingError((New-ErrorRecord 'The Identity parameter is required.' 'ParameterArgumentValidationError' 'InvalidArgument' $null 'System.ArgumentException')) }
        $match = $null
        foreach ($m in $tenant.mailboxes) {
            if (-not (Test-MailboxVisible $tenant $m)) { continue }
            $mailbox = ConvertTo-ExoMailbox $tenant $m
            if ((Test-Identity $mailbox $id) -and (Test-SignedInUser $mailbox)) { $match = $m; $exo = $mailbox; break }
        }
        if (-not $match) { Write-ObjectNotFound $PSCmdlet $id; return }
        if ($Archive -and $exo.ArchiveStatus -ne 'Active') {
            $PSCmdlet.WriteError((New-ErrorRecord "The mailbox '$id' doesn't have an archive." 'ArchiveNotFound' 'InvalidOperation' $id))
            return
        }
        $size = if ($match.size) { [long]$match.size } else { 0 }
        $count = if ($match.itemCount) { [int]$match.itemCount } else { 0 }
        if ($Archive) { $size = 0; $count = 0 }
        [pscustomobject][ordered]@{
            DisplayName           = if ($Archive) { "In-Place Archive - $($exo.DisplayName)" } else { $exo.DisplayName }
            MailboxGuid           = if ($Archive) { $exo.ArchiveGuid } else { $exo.ExchangeGuid }
            ItemCount             = $count
            TotalItemSize         = Format-ByteQuantifiedSize $size
            DeletedItemCount      = 0
            TotalDeletedItemSize  = Format-ByteQuantifiedSize 0
            MailboxTypeDetail     = $exo.RecipientTypeDetails
            IsArchiveMailbox      = [bool]$Archive
            LastLogonTime         = $null
        } | ConvertTo-RemoteOutput
    }
}

function Get-User {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0, ValueFromPipelineByPropertyName = $true)][object]$Identity,
        [object]$ResultSize,
        [string[]]$RecipientTypeDetails,
        [object]$Filter
    )
    process {
        Assert-Connection 'Get-User'
        if ($RecipientTypeDetails) { Assert-RecipientTypeDetails $PSCmdlet $RecipientTypeDetails }
        $tenant = Read-Tenant
        $id = Get-IdentityText $Identity
        $found = @(Get-ExoUsers $tenant | Where-Object { (-not $RecipientTypeDetails -or $_.RecipientTypeDetails -in $RecipientTypeDetails) -and (Test-Identity $_ $id) })
        $found = @(Select-Filtered $PSCmdlet $found $Filter)
        if ($id -and $found.Count -eq 0) { Write-ObjectNotFound $PSCmdlet $id; return }
        Select-ResultSize $PSCmdlet $found $ResultSize | ConvertTo-RemoteOutput
    }
}

function Get-Recipient {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0, ValueFromPipelineByPropertyName = $true)][object]$Identity,
        [object]$ResultSize,
        [string[]]$RecipientTypeDetails,
        [string[]]$RecipientType,
        [object]$Filter
    )
    process {
        Assert-Connection 'Get-Recipient'
        if ($RecipientTypeDetails) { Assert-RecipientTypeDetails $PSCmdlet $RecipientTypeDetails }
        $tenant = Read-Tenant
        $id = Get-IdentityText $Identity
        $found = @(Get-ExoRecipients $tenant | Where-Object {
                ($RecipientTypeDetails -or $_.RecipientTypeDetails -ne 'PublicFolderMailbox') -and
                (-not $RecipientTypeDetails -or $_.RecipientTypeDetails -in $RecipientTypeDetails) -and
                (-not $RecipientType -or $_.RecipientType -in $RecipientType) -and (Test-Identity $_ $id) })
        $found = @(Select-Filtered $PSCmdlet $found $Filter)
        if ($id -and $found.Count -eq 0) { Write-ObjectNotFound $PSCmdlet $id; return }
        Select-ResultSize $PSCmdlet $found $ResultSize | ConvertTo-RemoteOutput
    }
}

function New-Mailbox {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory = $true, Position = 0)][string]$Name,
        [string]$MicrosoftOnlineServicesID,
        [string]$Alias,
        [System.Security.SecureString]$Password,
        [string]$FirstName,
        [string]$LastName,
        [string]$DisplayName,
        [bool]$ResetPasswordOnNextLogon = $false,
        [string]$PrimarySmtpAddress
    )
    Assert-Connection 'New-Mailbox' -Administrator
    $tenant = Read-Tenant
    if (-not $MicrosoftOnlineServicesID) { $MicrosoftOnlineServicesID = "$(if ($Alias) { $Alias } else { $Name })@$($tenant.tenantName).onmicrosoft.com" }
    $domain = Get-DomainPart $MicrosoftOnlineServicesID
    if (-not (Test-TenantDomain $tenant $domain)) {
        $PSCmdlet.ThrowTerminatingError((New-ErrorRecord "The domain '$domain' isn't an accepted domain for your organization." 'InvalidDomain' 'InvalidArgument' $MicrosoftOnlineServicesID))
    }
    $address = if ($PrimarySmtpAddress) { $PrimarySmtpAddress } else { $MicrosoftOnlineServicesID }
    foreach ($m in $tenant.mailboxes) {
        if ($m.address -ieq $address -or ($m.userPrincipalName -and $m.userPrincipalName -ieq $MicrosoftOnlineServicesID)) {
            $PSCmdlet.ThrowTerminatingError((New-ErrorRecord "The proxy address `"SMTP:$address`" is already being used by the proxy addresses or LegacyExchangeDN. Please choose another proxy address." 'ProxyAddressExists' 'InvalidArgument' $address))
        }
    }
    if (Find-TenantUser $tenant $MicrosoftOnlineServicesID) {
        $PSCmdlet.ThrowTerminatingError((New-ErrorRecord "The user `"$MicrosoftOnlineServicesID`" already exists." 'UserExists' 'ResourceExists' $MicrosoftOnlineServicesID))
    }
    $plain = if ($Password) { [System.Net.NetworkCredential]::new('', $Password).Password } else { '' }
    $shown = if ($DisplayName) { $DisplayName } else { $Name }
    $user = [ordered]@{
        id = [guid]::NewGuid().ToString(); userPrincipalName = $MicrosoftOnlineServicesID; displayName = $shown; mail = $address
        password = $plain; isAdmin = $false; licenses = @(); enabled = $true
    }
    $mailbox = [ordered]@{
        guid = [guid]::NewGuid().ToString(); address = $address; displayName = $shown; type = 'UserMailbox'
        userPrincipalName = $MicrosoftOnlineServicesID; archive = $false; size = 0; itemCount = 0
    }
    $tenant.users = [object[]](@($tenant.users) + $user)
    $tenant.mailboxes = [object[]](@($tenant.mailboxes) + $mailbox)
    Save-Tenant $tenant
    ConvertTo-ExoMailbox $tenant $mailbox | ConvertTo-RemoteOutput
}

#endregion

#region public folders

function Get-PublicFolder {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0)][string]$Identity = '\',
        [object]$Mailbox,
        [switch]$ResidentFolders,
        [switch]$Recurse,
        [switch]$GetChildren,
        [object]$ResultSize
    )
    Assert-Connection 'Get-PublicFolder' -Administrator
    $tenant = Read-Tenant
    $holders = @($tenant.mailboxes | Where-Object { $_.type -eq 'PublicFolderMailbox' })
    if ($holders.Count -eq 0) {
        $PSCmdlet.WriteError((New-ErrorRecord 'No active public folder mailboxes were found. This happens when no public folder mailboxes are provisioned or they are provisioned in ''HoldForMigration'' mode.' 'NoPublicFolderMailbox' 'NotSpecified' $Identity))
        return
    }
    $primary = $holders[0]
    # A public folder's entry id: flags, the public folder store's provider id and folder type (22 bytes), then
    # the replica GUID and the global counter of the folder (24 bytes).
    $replica = -join ((New-DerivedGuid "public-folder-root:$($primary.guid)").ToByteArray() | ForEach-Object { $_.ToString('X2') })
    $root = [pscustomobject][ordered]@{
        Name               = 'IPM_SUBTREE'
        Identity           = '\'
        ParentPath         = $null
        FolderPath         = [string[]]@()
        EntryId            = '000000001A447390AA6611CD9BC800AA002FC45A0300' + $replica + '0000000000010000'
        ContentMailboxName = Get-MailboxName $primary
        ContentMailboxGuid = [guid]$primary.guid
        MailEnabled        = $false
        HasSubfolders      = $false
        FolderClass        = $null
    }
    if ($Identity -ne '\' -and $Identity -ine 'IPM_SUBTREE') { Write-ObjectNotFound $PSCmdlet $Identity; return }
    $folders = @()
    if (-not $GetChildren) { $folders += $root }
    if ($Mailbox) {
        $id = Get-IdentityText $Mailbox
        $holder = $null
        foreach ($m in $holders) { if (Test-Identity (ConvertTo-ExoMailbox $tenant $m) $id) { $holder = $m } }
        if (-not $holder) { Write-ObjectNotFound $PSCmdlet $id; return }
        if ($ResidentFolders) { $folders = @($folders | Where-Object { $_.ContentMailboxGuid -eq [guid]$holder.guid }) }
    }
    Select-ResultSize $PSCmdlet $folders $ResultSize | ConvertTo-RemoteOutput
}

#endregion

#region groups

function Find-Group($Tenant, [string]$Identity, [scriptblock]$Kind) {
    foreach ($g in $Tenant.groups) {
        if ($g.deleted -eq $true -or -not (& $Kind $g)) { continue }
        if ($g.id -ieq $Identity -or $g.displayName -ieq $Identity -or ($g.mail -and ($g.mail -ieq $Identity -or (Get-LocalPart $g.mail) -ieq $Identity)) -or
            "$(New-DerivedGuid "recipient:$($g.id)")" -ieq $Identity) { return $g }
    }
    return $null
}

function Get-UnifiedGroupLinks {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory = $true, Position = 0)][object]$Identity,
        [Parameter(Mandatory = $true)][ValidateSet('Members', 'Owners', 'Subscribers', 'Aggregators', 'EventSubscribers')][string]$LinkType,
        [object]$ResultSize
    )
    Assert-Connection 'Get-UnifiedGroupLinks'
    $tenant = Read-Tenant
    $id = Get-IdentityText $Identity
    $group = Find-Group $tenant $id { param($g) @($g.groupTypes) -contains 'Unified' }
    if (-not $group) { Write-ObjectNotFound $PSCmdlet $id; return }
    $links = @()
    if ($LinkType -in 'Members', 'Subscribers') {
        foreach ($memberId in @($group.members)) {
            $member = ConvertTo-ExoMember $tenant $memberId
            if ($member -and $member.RecipientType -ne 'MailUniversalSecurityGroup' -and $member.RecipientType -ne 'MailUniversalDistributionGroup') { $links += $member }
        }
    }
    Select-ResultSize $PSCmdlet $links $ResultSize | ConvertTo-RemoteOutput
}

function Get-DistributionGroup {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0, ValueFromPipelineByPropertyName = $true)][object]$Identity,
        [string[]]$RecipientTypeDetails,
        [object]$ResultSize,
        [object]$Filter
    )
    process {
        Assert-Connection 'Get-DistributionGroup'
        if ($RecipientTypeDetails) { Assert-RecipientTypeDetails $PSCmdlet $RecipientTypeDetails }
        $tenant = Read-Tenant
        $id = Get-IdentityText $Identity
        $found = @($tenant.groups | Where-Object { Test-DistributionGroup $_ } | ForEach-Object { ConvertTo-ExoGroup $_ } |
                Where-Object { (-not $RecipientTypeDetails -or $_.RecipientTypeDetails -in $RecipientTypeDetails) -and (Test-Identity $_ $id) })
        $found = @(Select-Filtered $PSCmdlet $found $Filter)
        if ($id -and $found.Count -eq 0) { Write-ObjectNotFound $PSCmdlet $id; return }
        Select-ResultSize $PSCmdlet $found $ResultSize | ConvertTo-RemoteOutput
    }
}

function Get-DistributionGroupMember {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory = $true, Position = 0, ValueFromPipelineByPropertyName = $true)][object]$Identity,
        [object]$ResultSize
    )
    process {
        Assert-Connection 'Get-DistributionGroupMember'
        $tenant = Read-Tenant
        $id = Get-IdentityText $Identity
        $group = Find-Group $tenant $id { param($g) Test-DistributionGroup $g }
        if (-not $group) { Write-ObjectNotFound $PSCmdlet $id; return }
        $members = @(foreach ($memberId in @($group.members)) { ConvertTo-ExoMember $tenant $memberId })
        Select-ResultSize $PSCmdlet @($members | Where-Object { $_ }) $ResultSize | ConvertTo-RemoteOutput
    }
}

#endregion

#region roles

function Get-RoleGroups($Tenant) {
    if ($Tenant.roleGroups) { return @($Tenant.roleGroups) }
    $admins = @($Tenant.users | Where-Object { $_.isAdmin -eq $true } | ForEach-Object { $_.userPrincipalName })
    return @(foreach ($name in $script:BuiltInRoleGroups) {
            $members = if ($name -eq 'Organization Management') { $admins } else { @() }
            [ordered]@{ name = $name; members = [object[]]@($members) }
        })
}

# A user (by user principal name, address, alias, name or id) and his recipient object.
function Find-RoleMember($Tenant, [string]$Identity) {
    foreach ($u in $Tenant.users) {
        $recipient = ConvertTo-ExoUser $Tenant $u $null
        $mailbox = Find-UserMailbox $Tenant $u
        $keys = @($u.userPrincipalName, $u.id, (Get-LocalPart $u.userPrincipalName), $u.displayName, $u.mail, "$($recipient.Guid)")
        if ($mailbox) { $keys += $mailbox.address }
        foreach ($key in $keys) { if ($key -and $key -ieq $Identity) { return @{ User = $u; Recipient = $recipient } } }
    }
    return $null
}

function ConvertTo-RoleAssignment($Tenant, $Assignment) {
    $member = Find-RoleMember $Tenant $Assignment.user
    $assignee = if ($member) { $member.Recipient.Name } else { [string]$Assignment.user }
    [pscustomobject][ordered]@{
        Name                 = [string]$Assignment.name
        Identity             = [string]$Assignment.name
        Role                 = [string]$Assignment.role
        RoleAssigneeName     = $assignee
        RoleAssignee         = $assignee
        RoleAssigneeType     = 'User'
        AssignmentMethod     = 'Direct'
        Enabled              = $true
        Guid                 = New-DerivedGuid "role-assignment:$($Assignment.name)"
    }
}

function Get-ManagementRoleAssignment {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0)][string]$Identity,
        [string]$Role,
        [string]$RoleAssignee
    )
    Assert-Connection 'Get-ManagementRoleAssignment' -Administrator
    $tenant = Read-Tenant
    $found = @(foreach ($a in @($tenant.roleAssignments)) {
            if (-not $a) { continue }
            if ($Identity -and $a.name -ine $Identity) { continue }
            if ($Role -and $a.role -ine $Role) { continue }
            $object = ConvertTo-RoleAssignment $tenant $a
            if ($RoleAssignee) {
                $member = Find-RoleMember $tenant $RoleAssignee
                if (-not $member -or $member.User.userPrincipalName -ine $a.user) { continue }
            }
            $object
        })
    if ($Identity -and $found.Count -eq 0) { Write-ObjectNotFound $PSCmdlet $Identity; return }
    $found | ConvertTo-RemoteOutput
}

function New-ManagementRoleAssignment {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0)][string]$Name,
        [Parameter(Mandatory = $true)][string]$Role,
        [string]$User,
        [string]$SecurityGroup,
        [string]$Policy
    )
    Assert-Connection 'New-ManagementRoleAssignment' -Administrator
    $tenant = Read-Tenant
    if ($Role -notin $script:KnownRoles) { Write-ObjectNotFound $PSCmdlet $Role; return }
    if (-not $User) {
        $PSCmdlet.WriteError((New-ErrorRecord 'Only assignments to a user (-User) are supported by this organization.' 'AssigneeNotSupported' 'InvalidArgument' $SecurityGroup))
        return
    }
    $member = Find-RoleMember $tenant $User
    if (-not $member) { Write-ObjectNotFound $PSCmdlet $User; return }
    if (-not $Name) { $Name = "$Role-$($member.Recipient.Name)" }
    foreach ($a in @($tenant.roleAssignments)) {
        if ($a -and $a.name -ieq $Name) {
            $PSCmdlet.WriteError((New-ErrorRecord "The role assignment `"$Name`" already exists." 'RoleAssignmentExists' 'ResourceExists' $Name))
            return
        }
    }
    $assignment = [ordered]@{ name = $Name; role = $Role; user = $member.User.userPrincipalName }
    $tenant.roleAssignments = [object[]](@(@($tenant.roleAssignments) | Where-Object { $_ }) + $assignment)
    Save-Tenant $tenant
    ConvertTo-RoleAssignment $tenant $assignment | ConvertTo-RemoteOutput
}

function Get-RoleGroupMember {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory = $true, Position = 0)][string]$Identity,
        [object]$ResultSize
    )
    Assert-Connection 'Get-RoleGroupMember' -Administrator
    $tenant = Read-Tenant
    $group = Get-RoleGroups $tenant | Where-Object { $_.name -ieq $Identity } | Select-Object -First 1
    if (-not $group) { Write-ObjectNotFound $PSCmdlet $Identity; return }
    $members = @(foreach ($upn in @($group.members)) {
            $member = if ($upn) { Find-RoleMember $tenant $upn }
            if ($member) {
                $mailbox = Find-UserMailbox $tenant $member.User
                $recipient = $member.Recipient
                $recipient | Add-Member -NotePropertyName PrimarySmtpAddress -NotePropertyValue ([string]$(if ($mailbox) { $mailbox.address } else { $member.User.mail }))
                $recipient
            }
        })
    Select-ResultSize $PSCmdlet $members $ResultSize | ConvertTo-RemoteOutput
}

function Add-RoleGroupMember {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory = $true, Position = 0)][string]$Identity,
        [Parameter(Mandatory = $true)][string]$Member,
        [switch]$BypassSecurityGroupManagerCheck
    )
    Assert-Connection 'Add-RoleGroupMember' -Administrator
    $tenant = Read-Tenant
    $groups = @(Get-RoleGroups $tenant)
    $group = $groups | Where-Object { $_.name -ieq $Identity } | Select-Object -First 1
    if (-not $group) { Write-ObjectNotFound $PSCmdlet $Identity; return }
    $found = Find-RoleMember $tenant $Member
    if (-not $found) { Write-ObjectNotFound $PSCmdlet $Member; return }
    $upn = $found.User.userPrincipalName
    if (@($group.members) -contains $upn) {
        $PSCmdlet.WriteError((New-ErrorRecord "The recipient `"$Member`" is already a member of the group `"$($group.name)`"." 'MemberAlreadyExistsException' 'InvalidOperation' $Member))
        return
    }
    $group.members = [object[]](@(@($group.members) | Where-Object { $_ }) + $upn)
    $tenant.roleGroups = [object[]]$groups
    Save-Tenant $tenant
}

#endregion

Export-ModuleMember -Function @(
    'Connect-ExchangeOnline', 'Disconnect-ExchangeOnline',
    'Get-Mailbox', 'Get-MailboxStatistics', 'Get-Recipient', 'Get-User', 'Get-PublicFolder', 'New-Mailbox',
    'Get-UnifiedGroupLinks', 'Get-DistributionGroup', 'Get-DistributionGroupMember',
    'Get-ManagementRoleAssignment', 'New-ManagementRoleAssignment', 'Get-RoleGroupMember', 'Add-RoleGroupMember')
