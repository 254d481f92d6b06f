# Stand-in for the AzureAD module (Azure Active Directory PowerShell for Graph, version 2.0.2.140). Azure AD
# cannot be reached here, so these functions answer from the stand-in tenant: tenant.json in
# $env:O365_STANDIN_ROOT (else two folders above this module's folder).
#
# Sign-in (Connect-AzureAD):
#   -Credential: the user principal name must be a user of tenant.json with that password and not disabled
#     (`enabled: false`); otherwise the terminating error is the Azure AD one ("One or more errors occurred.:
#     AADSTS50126: ... invalid_grant", AADSTS50034 for an unknown user, AADSTS50057 for a disabled one,
#     "unknown_user_type" for a domain that is not the tenant's). -TenantId, when given, must name the tenant.
#   -CertificateThumbprint with -ApplicationId and -TenantId: the certificate (with its private key) is taken from
#     the CurrentUser\My store and the application signs in with it at the sign-in stand-in (stubs/SignInService,
#     reached as login.microsoftonline.com through the proxy of the process): a client-credentials token request for
#     https://graph.windows.net with a certificate assertion, which the stand-in checks against the `applications` of
#     tenant.json (the tenant, the application, a certificate registered for it). Its refusal is the terminating error
#     "One or more errors occurred.: <error>: AADSTS...". An application connects as an administrator.
#   Access tokens (-AadAccessToken) cannot be checked here and are refused.
# Every other cmdlet needs a connection first ("You must call the Connect-AzureAD cmdlet before calling any
# other cmdlets."). Any signed-in user reads the directory; restoring a deleted group needs an administrator.
#
# Objects are typed as the module returns them: ids are strings, GroupTypes, ProxyAddresses and the license
# lists are List[...] collections, flags are booleans. A subscribed SKU's ObjectId is "<tenantId>_<skuId>";
# service plan ids are derived from the plan names (MD5 of "service-plan:<name>"). -All $true returns every
# object, -Top n the first n, otherwise the first 100. -Filter takes the OData forms the module passes to
# Graph: `property eq|ne|ge|le|gt|lt value`, `startswith(property,'text')`,
# `collection/any(x:x eq 'value')` / `collection/any(x:x/property eq value)`, joined by and, or, not and
# parentheses. Restore-AzureADMSDeletedDirectoryObject writes tenant.json (the group's `deleted` becomes false);
# every other key is kept.
#
# Applications (the `applications` of tenant.json, README: the stand-in tenant): Get-/New-/Set-/Remove-AzureADApplication
# (ObjectId is derived from the app id: MD5 of "application:<appId>"; RequiredResourceAccess is a list of objects with
# ResourceAppId and ResourceAccess, each with the Id of an application role of the resource and Type "Role"; they are
# kept as the application's apiPermissions, by role value), Get-/New-AzureADApplicationKeyCredential (a certificate:
# -Type AsymmetricX509Cert -Usage Verify -Value <base64 of the certificate>), Get-/New-AzureADServicePrincipal (AppRoles
# of Microsoft's resource applications), New-AzureADServiceAppRoleAssignment (grants an application role to a service
# principal, as Graph's appRoleAssignments do) and Get-AzureADServiceAppRoleAssignedTo (the roles granted to a service
# principal, with those of its apiPermissions once consent was granted). Creating and changing them needs an
# administrator.

Set-StrictMode -Off

# The signed-in account lives in the runspace, not in the module, so that it outlasts `Import-Module -Force`, as the
# real module's context (held by its assembly) does.
$script:ContextVariable = '__StandInAzureADContext'

function Get-Context { return (Get-Variable -Name $script:ContextVariable -Scope Global -ValueOnly -ErrorAction Ignore) }

function Set-Context($Value) { Set-Variable -Name $script:ContextVariable -Scope Global -Value $Value }

#region stand-in tenant file

function Get-StandInRoot {
    if ($env:O365_STANDIN_ROOT) { return $env:O365_STANDIN_ROOT }
    return [System.IO.Path]::GetFullPath((Join-Path $PSScriptRoot '../..'))
}

function Read-Tenant {
    $path = Join-Path (Get-StandInRoot) 'tenant.json'
    if (-not (Test-Path -LiteralPath $path)) { throw "The stand-in tenant file '$path' does not exist." }
    $tenant = Get-Content -LiteralPath $path -Raw | ConvertFrom-Json -AsHashtable
    foreach ($key in 'domains', 'users', 'groups', 'mailboxes', 'skus', 'applications') {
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

function Get-DomainPart([string]$Address) {
    if ([string]::IsNullOrEmpty($Address) -or $Address -notmatch '@') { return '' }
    return ($Address -split '@', 2)[1]
}

function Test-TenantDomain($Tenant, [string]$Domain) {
    foreach ($d in $Tenant.domains) { if ($d.name -ieq $Domain) { return $true } }
    return $false
}

function Test-TenantName($Tenant, [string]$Name) {
    if ([string]::IsNullOrEmpty($Name)) { return $false }
    if ($Tenant.tenantId -and $Tenant.tenantId -ieq $Name) { return $true }
    if ($Tenant.tenantName -and ("$($Tenant.tenantName).onmicrosoft.com" -ieq $Name)) { return $true }
    return (Test-TenantDomain $Tenant $Name)
}

function Find-TenantUser($Tenant, [string]$UserPrincipalName) {
    foreach ($u in $Tenant.users) { if ($u.userPrincipalName -and $u.userPrincipalName -ieq $UserPrincipalName) { return $u } }
    return $null
}

function Get-InitialDomain($Tenant) {
    foreach ($d in $Tenant.domains) { if ($d.isInitial -eq $true) { return $d.name } }
    return "$($Tenant.tenantName).onmicrosoft.com"
}

function New-StringList($Items) {
    $list = [System.Collections.Generic.List[string]]::new()
    foreach ($item in @($Items)) { if ($null -ne $item) { $list.Add([string]$item) } }
    return , $list
}

function New-ObjectList($Items) {
    $list = [System.Collections.Generic.List[object]]::new()
    foreach ($item in @($Items)) { if ($null -ne $item) { $list.Add($item) } }
    return , $list
}

#endregion

#region errors and the connection

function New-ErrorRecord([string]$Message, [string]$ErrorId, [System.Management.Automation.ErrorCategory]$Category, $Target, [string]$ExceptionType = 'System.InvalidOperationException') {
    $exception = New-Object -TypeName $ExceptionType -ArgumentList $Message
    return [System.Management.Automation.ErrorRecord]::new($exception, $ErrorId, $Category, $Target)
}

# The error text of a failed Graph request, as the module shows it.
function Get-GraphError([string]$Operation, [string]$Code, [string]$Message, [string]$Status = 'NotFound', [string]$Description = 'Not Found') {
    return "Error occurred while executing $Operation `nCode: $Code`nMessage: $Message`nRequestId: $([guid]::NewGuid())`nDateTimeStamp: $([DateTime]::UtcNow.ToString('ddd, dd MMM yyyy HH:mm:ss', [System.Globalization.CultureInfo]::InvariantCulture)) GMT`nHttpStatusCode: $Status`nHttpStatusDescription: $Description`nHttpResponseStatus: Completed"
}

function Assert-Connected($Cmdlet) {
    if (-not (Get-Context)) {
        $Cmdlet.ThrowTerminatingError((New-ErrorRecord 'You must call the Connect-AzureAD cmdlet before calling any other cmdlets.' 'Microsoft.Open.Azure.AD.CommonLibrary.AadNeedAuthenticationException' 'AuthenticationError' $null))
    }
}

function Write-NotFound($Cmdlet, [string]$Operation, [string]$Id) {
    $message = Get-GraphError $Operation 'Request_ResourceNotFound' "Resource '$Id' does not exist or one of its queried reference-property objects are not present."
    $Cmdlet.WriteError((New-ErrorRecord $message 'Microsoft.Open.AzureAD16.Client.ApiException' 'NotSpecified' $Id))
}

function Get-SignInError([string]$Result, [string]$UserPrincipalName) {
    $trace = "Trace ID: $([guid]::NewGuid())`r`nCorrelation ID: $([guid]::NewGuid())`r`nTimestamp: $([DateTime]::UtcNow.ToString('yyyy-MM-dd HH:mm:ss'))Z"
    switch ($Result) {
        'UnknownDomain' { return "One or more errors occurred.: unknown_user_type: Unknown User Type" }
        'NoUser' { return "One or more errors occurred.: AADSTS50034: The user account $UserPrincipalName does not exist in the directory. To sign into this application, the account must be added to the directory.`r`n${trace}: invalid_grant: Authentication failed" }
        'Disabled' { return "One or more errors occurred.: AADSTS50057: The user account is disabled.`r`n${trace}: invalid_grant: Authentication failed" }
        default { return "One or more errors occurred.: AADSTS50126: Error validating credentials due to invalid username or password.`r`n${trace}: invalid_grant: Authentication failed" }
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

#region OData filters

function Get-ODataTokens([string]$Text) {
    $tokens = New-Object System.Collections.Generic.List[object]
    $i = 0
    while ($i -lt $Text.Length) {
        $c = $Text[$i]
        if ([char]::IsWhiteSpace($c)) { $i++; continue }
        if ($c -in '(', ')', ',', ':') { $tokens.Add(@{ Kind = [string]$c; Text = [string]$c }); $i++; continue }
        if ($c -eq "'") {
            $i++
            $value = New-Object System.Text.StringBuilder
            while ($true) {
                if ($i -ge $Text.Length) { throw 'Unterminated string literal.' }
                if ($Text[$i] -eq "'") {
                    if ($i + 1 -lt $Text.Length -and $Text[$i + 1] -eq "'") { [void]$value.Append("'"); $i += 2; continue }
                    $i++; break
                }
                [void]$value.Append($Text[$i]); $i++
            }
            $tokens.Add(@{ Kind = 'literal'; Value = $value.ToString() })
            continue
        }
        $start = $i
        while ($i -lt $Text.Length -and -not [char]::IsWhiteSpace($Text[$i]) -and $Text[$i] -notin '(', ')', ',', ':', "'") { $i++ }
        $word = $Text.Substring($start, $i - $start)
        switch -Regex ($word) {
            '^(?i)(eq|ne|gt|ge|lt|le)$' { $tokens.Add(@{ Kind = 'op'; Text = $word.ToLowerInvariant() }); break }
            '^(?i)(and|or|not)$' { $tokens.Add(@{ Kind = $word.ToLowerInvariant(); Text = $word }); break }
            '^(?i)true$' { $tokens.Add(@{ Kind = 'literal'; Value = $true }); break }
            '^(?i)false$' { $tokens.Add(@{ Kind = 'literal'; Value = $false }); break }
            '^(?i)null$' { $tokens.Add(@{ Kind = 'literal'; Value = $null }); break }
            '^-?\d+(\.\d+)?$' { $tokens.Add(@{ Kind = 'literal'; Value = [double]$word }); break }
            '^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$' { $tokens.Add(@{ Kind = 'literal'; Value = $word }); break }
            default { $tokens.Add(@{ Kind = 'name'; Text = $word }) }
        }
    }
    return , $tokens
}

function ConvertFrom-ODataFilter([string]$Text) {
    $state = @{ Tokens = (Get-ODataTokens $Text); Position = 0 }
    $tree = Read-ODataOr $state
    if ($state.Position -lt $state.Tokens.Count) { throw "Syntax error at position $($state.Position) in '$Text'." }
    return $tree
}

function Get-ODataToken($State, [string]$Kind) {
    if ($State.Position -ge $State.Tokens.Count) { throw 'Unexpected end of the filter.' }
    $token = $State.Tokens[$State.Position]
    if ($Kind -and $token.Kind -ne $Kind) { throw "'$Kind' expected." }
    $State.Position++
    return $token
}

function Test-ODataNext($State, [string]$Kind) {
    return $State.Position -lt $State.Tokens.Count -and $State.Tokens[$State.Position].Kind -eq $Kind
}

function Read-ODataOr($State) {
    $left = Read-ODataAnd $State
    while (Test-ODataNext $State 'or') { $State.Position++; $left = @{ Op = 'or'; Left = $left; Right = (Read-ODataAnd $State) } }
    return $left
}

function Read-ODataAnd($State) {
    $left = Read-ODataUnary $State
    while (Test-ODataNext $State 'and') { $State.Position++; $left = @{ Op = 'and'; Left = $left; Right = (Read-ODataUnary $State) } }
    return $left
}

function Read-ODataUnary($State) {
    if (Test-ODataNext $State 'not') { $State.Position++; return @{ Op = 'not'; Left = (Read-ODataUnary $State) } }
    if (Test-ODataNext $State '(') {
        $State.Position++
        $inner = Read-ODataOr $State
        $null = Get-ODataToken $State ')'
        return $inner
    }
    $name = (Get-ODataToken $State 'name').Text
    if ($name -ieq 'startswith') {
        $null = Get-ODataToken $State '('
        $property = (Get-ODataToken $State 'name').Text
        $null = Get-ODataToken $State ','
        $value = (Get-ODataToken $State 'literal').Value
        $null = Get-ODataToken $State ')'
        return @{ Op = 'startswith'; Property = $property; Value = $value }
    }
    if ($name -match '^(?<collection>[^/]+)/any$') {
        $collection = $Matches.collection
        $null = Get-ODataToken $State '('
        $variable = (Get-ODataToken $State 'name').Text
        $null = Get-ODataToken $State ':'
        $target = (Get-ODataToken $State 'name').Text
        $operator = (Get-ODataToken $State 'op').Text
        $value = (Get-ODataToken $State 'literal').Value
        $null = Get-ODataToken $State ')'
        $member = if ($target -ieq $variable) { $null } elseif ($target -like "$variable/*") { $target.Substring($variable.Length + 1) } else { throw "Unknown lambda variable '$target'." }
        return @{ Op = 'any'; Property = $collection; Member = $member; Compare = $operator; Value = $value }
    }
    $operator = (Get-ODataToken $State 'op').Text
    $value = (Get-ODataToken $State 'literal').Value
    return @{ Op = 'compare'; Property = $name; Compare = $operator; Value = $value }
}

function Test-ODataCompare($Actual, [string]$Operator, $Expected) {
    if ($null -eq $Expected -or $null -eq $Actual) {
        $equal = ($null -eq $Expected) -and ($null -eq $Actual -or "$Actual" -eq '')
        if ($Operator -eq 'eq') { return $equal }
        if ($Operator -eq 'ne') { return -not $equal }
        return $false
    }
    if ($Expected -is [bool]) { $Actual = [bool]$Actual }
    elseif ($Expected -is [double]) { $Actual = [double]$Actual }
    else { $Actual = "$Actual"; $Expected = "$Expected" }
    $order = if ($Actual -is [string]) { [string]::Compare($Actual, $Expected, [StringComparison]::OrdinalIgnoreCase) } else { $Actual.CompareTo($Expected) }
    switch ($Operator) {
        'eq' { return $order -eq 0 }
        'ne' { return $order -ne 0 }
        'gt' { return $order -gt 0 }
        'ge' { return $order -ge 0 }
        'lt' { return $order -lt 0 }
        'le' { return $order -le 0 }
    }
    return $false
}

function Get-ODataValue($Object, [string]$Property) {
    $p = $Object.PSObject.Properties[$Property]
    if (-not $p -and $Property -ieq 'objectId') { $p = $Object.PSObject.Properties['Id'] }
    if (-not $p -and $Property -ieq 'id') { $p = $Object.PSObject.Properties['ObjectId'] }
    if (-not $p) { throw "Property '$Property' does not exist on type '$($Object.ObjectType)'." }
    return $p.Value
}

function Test-ODataFilter($Tree, $Object) {
    switch ($Tree.Op) {
        'or' { return (Test-ODataFilter $Tree.Left $Object) -or (Test-ODataFilter $Tree.Right $Object) }
        'and' { return (Test-ODataFilter $Tree.Left $Object) -and (Test-ODataFilter $Tree.Right $Object) }
        'not' { return -not (Test-ODataFilter $Tree.Left $Object) }
        'startswith' {
            $value = Get-ODataValue $Object $Tree.Property
            return ($null -ne $value) -and "$value".StartsWith("$($Tree.Value)", [StringComparison]::OrdinalIgnoreCase)
        }
        'any' {
            foreach ($item in @(Get-ODataValue $Object $Tree.Property)) {
                if ($null -eq $item) { continue }
                $actual = if ($Tree.Member) { Get-ODataValue $item $Tree.Member } else { $item }
                if (Test-ODataCompare $actual $Tree.Compare $Tree.Value) { return $true }
            }
            return $false
        }
        'compare' { return Test-ODataCompare (Get-ODataValue $Object $Tree.Property) $Tree.Compare $Tree.Value }
    }
    return $false
}

# Filter, search and page the objects as the module's list cmdlets do.
function Select-Directory($Cmdlet, [string]$Operation, $Items, [string]$Filter, [string]$SearchString, [string[]]$SearchProperties, $All, $Top) {
    $found = @($Items)
    if ($Filter) {
        try {
            $tree = ConvertFrom-ODataFilter $Filter
            $found = @($found | Where-Object { Test-ODataFilter $tree $_ })
        }
        catch {
            $message = Get-GraphError $Operation 'Request_UnsupportedQuery' "Invalid filter clause: $($_.Exception.Message)" 'BadRequest' 'Bad Request'
            $Cmdlet.ThrowTerminatingError((New-ErrorRecord $message 'Microsoft.Open.AzureAD16.Client.ApiException' 'InvalidArgument' $Filter))
        }
    }
    if ($SearchString) {
        $found = @($found | Where-Object {
                $object = $_
                @($SearchProperties | Where-Object { "$($object.$_)".StartsWith($SearchString, [StringComparison]::OrdinalIgnoreCase) }).Count -gt 0
            })
    }
    if ($All -eq $true) { return $found }
    $limit = if ($null -ne $Top) { [int]$Top } else { 100 }
    if ($found.Count -gt $limit) { return $found[0..($limit - 1)] }
    return $found
}

#endregion

#region directory objects

function Get-Sku($Tenant, [string]$PartNumber) {
    foreach ($s in $Tenant.skus) { if ($s.skuPartNumber -ieq $PartNumber) { return $s } }
    return $null
}

function ConvertTo-ServicePlans($Sku) {
    New-ObjectList @(foreach ($plan in @($Sku.servicePlans)) {
            if (-not $plan) { continue }
            [pscustomobject][ordered]@{
                AppliesTo          = 'User'
                ProvisioningStatus = 'Success'
                ServicePlanId      = (New-DerivedGuid "service-plan:$plan").ToString()
                ServicePlanName    = [string]$plan
            }
        })
}

function Get-UserMailbox($Tenant, $User) {
    foreach ($m in $Tenant.mailboxes) { if ($m.userPrincipalName -and $m.userPrincipalName -ieq $User.userPrincipalName) { return $m } }
    return $null
}

function ConvertTo-AadUser($Tenant, $User) {
    $licenses = @(foreach ($part in @($User.licenses)) { if ($part) { Get-Sku $Tenant $part } })
    $mailbox = Get-UserMailbox $Tenant $User
    $mail = if ($User.mail) { $User.mail } elseif ($mailbox) { $mailbox.address } else { $null }
    $names = "$($User.displayName)" -split ' ', 2
    $proxies = @()
    if ($mail) { $proxies += "SMTP:$mail" }
    if ($mailbox -and $User.userPrincipalName -ine $mail) { $proxies += "smtp:$($User.userPrincipalName)" }
    [pscustomobject][ordered]@{
        ObjectId          = [string]$User.id
        ObjectType        = 'User'
        AccountEnabled    = $User.enabled -ne $false
        DisplayName       = [string]$User.displayName
        GivenName         = $names[0]
        Surname           = if ($names.Count -gt 1) { $names[1] } else { $null }
        Mail              = $mail
        MailNickName      = ($User.userPrincipalName -split '@', 2)[0]
        UserPrincipalName = [string]$User.userPrincipalName
        UserType          = 'Member'
        UsageLocation     = if ($licenses.Count -gt 0) { 'US' } else { $null }
        AssignedLicenses  = New-ObjectList @(foreach ($sku in $licenses) {
                [pscustomobject][ordered]@{ DisabledPlans = (New-StringList @()); SkuId = [string]$sku.skuId }
            })
        AssignedPlans     = New-ObjectList @(foreach ($sku in $licenses) {
                foreach ($plan in @($sku.servicePlans)) {
                    [pscustomobject][ordered]@{
                        AssignedTimestamp = $null
                        CapabilityStatus  = 'Enabled'
                        Service           = [string]$plan
                        ServicePlanId     = (New-DerivedGuid "service-plan:$plan").ToString()
                    }
                }
            })
        ProxyAddresses    = New-StringList $proxies
    }
}

function Get-GroupMailNickname($Group) {
    if ($Group.mail) { return ($Group.mail -split '@', 2)[0] }
    return ($Group.displayName -replace '[^A-Za-z0-9]', '')
}

function ConvertTo-AadGroup($Group) {
    [pscustomobject][ordered]@{
        ObjectId                     = [string]$Group.id
        ObjectType                   = 'Group'
        DisplayName                  = [string]$Group.displayName
        Description                  = $Group.description
        Mail                         = $Group.mail
        MailEnabled                  = $Group.mailEnabled -eq $true
        MailNickName                 = Get-GroupMailNickname $Group
        SecurityEnabled              = $Group.securityEnabled -eq $true
        ProxyAddresses               = New-StringList @(if ($Group.mail) { "SMTP:$($Group.mail)" })
        DeletionTimestamp            = $null
        DirSyncEnabled               = $null
        OnPremisesSecurityIdentifier = $null
    }
}

function ConvertTo-AadMsGroup($Group) {
    $unified = @($Group.groupTypes) -contains 'Unified'
    [pscustomobject][ordered]@{
        Id              = [string]$Group.id
        DisplayName     = [string]$Group.displayName
        Description     = $Group.description
        Mail            = $Group.mail
        MailEnabled     = $Group.mailEnabled -eq $true
        MailNickname    = Get-GroupMailNickname $Group
        SecurityEnabled = $Group.securityEnabled -eq $true
        GroupTypes      = New-StringList @($Group.groupTypes)
        Visibility      = if ($unified) { if ($Group.visibility) { $Group.visibility } else { 'Public' } } else { $null }
        ProxyAddresses  = New-StringList @(if ($Group.mail) { "SMTP:$($Group.mail)" })
        DeletedDateTime = if ($Group.deleted -eq $true -and $Group.deletedDateTime) { [DateTime]$Group.deletedDateTime } else { $null }
    }
}

function Find-Group($Tenant, [string]$Id, [bool]$Deleted) {
    foreach ($g in $Tenant.groups) {
        if ($g.id -ieq $Id -and (($g.deleted -eq $true) -eq $Deleted)) { return $g }
    }
    return $null
}

#endregion

#region connection cmdlets

function Connect-AzureAD {
    [CmdletBinding(DefaultParameterSetName = 'UserCredential')]
    param(
        [Parameter(Position = 0)][string]$AzureEnvironmentName = 'AzureCloud',
        [string]$TenantId,
        [Parameter(ParameterSetName = 'UserCredential')][System.Management.Automation.PSCredential]$Credential,
        [string]$AccountId,
        [Parameter(ParameterSetName = 'ServicePrincipalCertificate', Mandatory = $true)][string]$CertificateThumbprint,
        [Parameter(ParameterSetName = 'ServicePrincipalCertificate', Mandatory = $true)][string]$ApplicationId,
        [Parameter(ParameterSetName = 'AccessToken', Mandatory = $true)][string]$AadAccessToken,
        [Parameter(ParameterSetName = 'AccessToken')][string]$MsAccessToken,
        [string]$LogLevel,
        [string]$LogFilePath
    )
    $tenant = Read-Tenant
    $domain = Get-InitialDomain $tenant
    if ($TenantId -and -not (Test-TenantName $tenant $TenantId)) {
        $message = "One or more errors occurred.: AADSTS90002: Tenant '$TenantId' not found. This may happen if there are no active subscriptions for the tenant. Check to make sure you have the correct tenant ID. Check with your subscription administrator.: invalid_request"
        $PSCmdlet.ThrowTerminatingError((New-ErrorRecord $message 'Connect-AzureAD' 'AuthenticationError' $TenantId 'System.UnauthorizedAccessException'))
    }
    switch ($PSCmdlet.ParameterSetName) {
        'ServicePrincipalCertificate' {
            if (-not $TenantId) {
                $PSCmdlet.ThrowTerminatingError((New-ErrorRecord 'TenantId is required when signing in with a certificate.' 'Connect-AzureAD' 'InvalidArgument' $null 'System.ArgumentException'))
            }
            $store = [System.Security.Cryptography.X509Certificates.X509Store]::new('My', 'CurrentUser')
            $store.Open('ReadOnly')
            $certificate = @($store.Certificates.Find('FindByThumbprint', $CertificateThumbprint, $false) | Where-Object { $_.HasPrivateKey })[0]
            $store.Close()
            if (-not $certificate) {
                $message = "One or more errors occurred.: No certificate was found in the certificate store with thumbprint $CertificateThumbprint"
                $PSCmdlet.ThrowTerminatingError((New-ErrorRecord $message 'Connect-AzureAD' 'AuthenticationError' $CertificateThumbprint 'System.UnauthorizedAccessException'))
            }
            try { $null = Request-AppToken $certificate $ApplicationId $TenantId 'https://graph.windows.net' }
            catch {
                $PSCmdlet.ThrowTerminatingError((New-ErrorRecord "One or more errors occurred.: $($_.Exception.Message)" 'Connect-AzureAD' 'AuthenticationError' $ApplicationId 'System.UnauthorizedAccessException'))
            }
            Set-Context ([pscustomobject]@{ Account = $ApplicationId; IsAdmin = $true; AccountType = 'ServicePrincipal' })
        }
        'AccessToken' {
            $PSCmdlet.ThrowTerminatingError((New-ErrorRecord 'One or more errors occurred.: Access tokens cannot be checked by the stand-in tenant; sign in with -Credential or a certificate.' 'Connect-AzureAD' 'AuthenticationError' $null 'System.UnauthorizedAccessException'))
        }
        default {
            if (-not $Credential) {
                $PSCmdlet.ThrowTerminatingError((New-ErrorRecord 'One or more errors occurred.: No credentials were given and no interactive sign-in is possible here.' 'Connect-AzureAD' 'AuthenticationError' $null 'System.UnauthorizedAccessException'))
            }
            $upn = $Credential.UserName
            $user = Find-TenantUser $tenant $upn
            $result = if (-not $user) { if (Test-TenantDomain $tenant (Get-DomainPart $upn)) { 'NoUser' } else { 'UnknownDomain' } }
            elseif ($user.password -cne $Credential.GetNetworkCredential().Password) { 'BadPassword' }
            elseif ($user.enabled -eq $false) { 'Disabled' }
            else { 'Ok' }
            if ($result -ne 'Ok') {
                $PSCmdlet.ThrowTerminatingError((New-ErrorRecord (Get-SignInError $result $upn) 'Connect-AzureAD' 'AuthenticationError' $upn 'System.UnauthorizedAccessException'))
            }
            Set-Context ([pscustomobject]@{ Account = $user.userPrincipalName; IsAdmin = $user.isAdmin -eq $true; AccountType = 'User' })
        }
    }
    $context = Get-Context
    [pscustomobject][ordered]@{
        Account      = $context.Account
        Environment  = $AzureEnvironmentName
        TenantId     = [string]$tenant.tenantId
        TenantDomain = $domain
        AccountType  = $context.AccountType
    }
}

function Disconnect-AzureAD {
    [CmdletBinding()]
    param()
    Remove-Variable -Name $script:ContextVariable -Scope Global -ErrorAction Ignore
}

#endregion

#region tenant, domains, users, licences

function Get-AzureADTenantDetail {
    [CmdletBinding()]
    param([bool]$All, [int]$Top)
    Assert-Connected $PSCmdlet
    $tenant = Read-Tenant
    $name = [string]$tenant.tenantName
    [pscustomobject][ordered]@{
        ObjectId                   = [string]$tenant.tenantId
        ObjectType                 = 'Company'
        DisplayName                = if ($name) { $name.Substring(0, 1).ToUpperInvariant() + $name.Substring(1) } else { '' }
        CountryLetterCode          = 'US'
        PreferredLanguage          = 'en'
        TechnicalNotificationMails = New-StringList @($tenant.users | Where-Object { $_.isAdmin -eq $true } | ForEach-Object { $_.userPrincipalName })
        VerifiedDomains            = New-ObjectList @(foreach ($d in $tenant.domains) {
                [pscustomobject][ordered]@{
                    Capabilities = if ($d.isInitial -eq $true) { 'Email, OfficeCommunicationsOnline' } else { 'Email' }
                    Default      = $d.isDefault -eq $true
                    Id           = (New-DerivedGuid "domain:$($d.name)").ToString('N').Substring(0, 16)
                    Initial      = $d.isInitial -eq $true
                    Name         = [string]$d.name
                    Type         = 'Managed'
                }
            })
    }
}

function Get-AzureADDomain {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Name)
    Assert-Connected $PSCmdlet
    $tenant = Read-Tenant
    $found = @(foreach ($d in $tenant.domains) {
            if ($Name -and $d.name -ine $Name) { continue }
            [pscustomobject][ordered]@{
                Name               = [string]$d.name
                AvailabilityStatus = $null
                AuthenticationType = 'Managed'
                IsAdminManaged     = $true
                IsDefault          = $d.isDefault -eq $true
                IsInitial          = $d.isInitial -eq $true
                IsRoot             = $true
                IsVerified         = $true
                SupportedServices  = New-StringList @(if ($d.isInitial -eq $true) { 'Email', 'OfficeCommunicationsOnline' } else { 'Email' })
            }
        })
    if ($Name -and $found.Count -eq 0) { Write-NotFound $PSCmdlet 'GetDomain' $Name; return }
    $found
}

function Get-AzureADUser {
    [CmdletBinding(DefaultParameterSetName = 'GetQuery')]
    param(
        [Parameter(ParameterSetName = 'GetById', Mandatory = $true, Position = 0, ValueFromPipelineByPropertyName = $true)][string]$ObjectId,
        [Parameter(ParameterSetName = 'GetQuery')][string]$Filter,
        [Parameter(ParameterSetName = 'GetVague')][string]$SearchString,
        [Parameter(ParameterSetName = 'GetQuery')][Parameter(ParameterSetName = 'GetVague')][bool]$All,
        [Parameter(ParameterSetName = 'GetQuery')][Parameter(ParameterSetName = 'GetVague')][Nullable[int]]$Top
    )
    process {
        Assert-Connected $PSCmdlet
        $tenant = Read-Tenant
        $users = @(foreach ($u in $tenant.users) { ConvertTo-AadUser $tenant $u })
        if ($PSCmdlet.ParameterSetName -eq 'GetById') {
            $user = $users | Where-Object { $_.ObjectId -ieq $ObjectId -or $_.UserPrincipalName -ieq $ObjectId } | Select-Object -First 1
            if (-not $user) { Write-NotFound $PSCmdlet 'GetUser' $ObjectId; return }
            return $user
        }
        Select-Directory $PSCmdlet 'GetUsers' $users $Filter $SearchString @('DisplayName', 'UserPrincipalName', 'Mail', 'GivenName', 'Surname') $All $Top
    }
}

function Get-AzureADUserLicenseDetail {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true, Position = 0, ValueFromPipelineByPropertyName = $true)][string]$ObjectId)
    process {
        Assert-Connected $PSCmdlet
        $tenant = Read-Tenant
        $user = $null
        foreach ($u in $tenant.users) { if ($u.id -ieq $ObjectId -or $u.userPrincipalName -ieq $ObjectId) { $user = $u } }
        if (-not $user) { Write-NotFound $PSCmdlet 'GetUserLicenseDetail' $ObjectId; return }
        foreach ($part in @($user.licenses)) {
            $sku = if ($part) { Get-Sku $tenant $part }
            if (-not $sku) { continue }
            [pscustomobject][ordered]@{
                ObjectId      = "$($user.id)_$($sku.skuId)"
                SkuId         = [string]$sku.skuId
                SkuPartNumber = [string]$sku.skuPartNumber
                ServicePlans  = ConvertTo-ServicePlans $sku
            }
        }
    }
}

function Get-AzureADSubscribedSku {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$ObjectId)
    Assert-Connected $PSCmdlet
    $tenant = Read-Tenant
    $found = @(foreach ($sku in $tenant.skus) {
            $id = "$($tenant.tenantId)_$($sku.skuId)"
            if ($ObjectId -and $id -ine $ObjectId) { continue }
            $consumed = @($tenant.users | Where-Object { @($_.licenses) -contains $sku.skuPartNumber }).Count
            [pscustomobject][ordered]@{
                ObjectId         = $id
                SkuId            = [string]$sku.skuId
                SkuPartNumber    = [string]$sku.skuPartNumber
                AppliesTo        = 'User'
                CapabilityStatus = 'Enabled'
                ConsumedUnits    = $consumed
                PrepaidUnits     = [pscustomobject][ordered]@{ Enabled = [Math]::Max(25, $consumed); Suspended = 0; Warning = 0 }
                ServicePlans     = ConvertTo-ServicePlans $sku
            }
        })
    if ($ObjectId -and $found.Count -eq 0) { Write-NotFound $PSCmdlet 'GetSubscribedSku' $ObjectId; return }
    $found
}

#endregion

#region groups

function Get-AzureADGroup {
    [CmdletBinding(DefaultParameterSetName = 'GetQuery')]
    param(
        [Parameter(ParameterSetName = 'GetById', Mandatory = $true, Position = 0, ValueFromPipelineByPropertyName = $true)][string]$ObjectId,
        [Parameter(ParameterSetName = 'GetQuery')][string]$Filter,
        [Parameter(ParameterSetName = 'GetVague')][string]$SearchString,
        [Parameter(ParameterSetName = 'GetQuery')][Parameter(ParameterSetName = 'GetVague')][bool]$All,
        [Parameter(ParameterSetName = 'GetQuery')][Parameter(ParameterSetName = 'GetVague')][Nullable[int]]$Top
    )
    process {
        Assert-Connected $PSCmdlet
        $tenant = Read-Tenant
        if ($PSCmdlet.ParameterSetName -eq 'GetById') {
            $group = Find-Group $tenant $ObjectId $false
            if (-not $group) { Write-NotFound $PSCmdlet 'GetGroup' $ObjectId; return }
            return ConvertTo-AadGroup $group
        }
        $groups = @(foreach ($g in $tenant.groups) { if ($g.deleted -ne $true) { ConvertTo-AadGroup $g } })
        Select-Directory $PSCmdlet 'GetGroups' $groups $Filter $SearchString @('DisplayName', 'Mail', 'MailNickName') $All $Top
    }
}

function Get-AzureADMSGroup {
    [CmdletBinding(DefaultParameterSetName = 'GetQuery')]
    param(
        [Parameter(ParameterSetName = 'GetById', Mandatory = $true, Position = 0, ValueFromPipelineByPropertyName = $true)][string]$Id,
        [Parameter(ParameterSetName = 'GetQuery')][string]$Filter,
        [Parameter(ParameterSetName = 'GetVague')][string]$SearchString,
        [Parameter(ParameterSetName = 'GetQuery')][Parameter(ParameterSetName = 'GetVague')][bool]$All,
        [Parameter(ParameterSetName = 'GetQuery')][Parameter(ParameterSetName = 'GetVague')][Nullable[int]]$Top
    )
    process {
        Assert-Connected $PSCmdlet
        $tenant = Read-Tenant
        if ($PSCmdlet.ParameterSetName -eq 'GetById') {
            $group = Find-Group $tenant $Id $false
            if (-not $group) { Write-NotFound $PSCmdlet 'GetMSGroup' $Id; return }
            return ConvertTo-AadMsGroup $group
        }
        $groups = @(foreach ($g in $tenant.groups) { if ($g.deleted -ne $true) { ConvertTo-AadMsGroup $g } })
        Select-Directory $PSCmdlet 'GetMSGroups' $groups $Filter $SearchString @('DisplayName', 'Mail', 'MailNickname') $All $Top
    }
}

function Get-AzureADGroupMember {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory = $true, Position = 0, ValueFromPipelineByPropertyName = $true)][string]$ObjectId,
        [bool]$All,
        [Nullable[int]]$Top
    )
    process {
        Assert-Connected $PSCmdlet
        $tenant = Read-Tenant
        $group = Find-Group $tenant $ObjectId $false
        if (-not $group) { Write-NotFound $PSCmdlet 'GetGroupMembers' $ObjectId; return }
        $members = @(foreach ($memberId in @($group.members)) {
                if (-not $memberId) { continue }
                $user = $tenant.users | Where-Object { $_.id -ieq $memberId } | Select-Object -First 1
                if ($user) { ConvertTo-AadUser $tenant $user; continue }
                $nested = Find-Group $tenant $memberId $false
                if ($nested) { ConvertTo-AadGroup $nested }
            })
        Select-Directory $PSCmdlet 'GetGroupMembers' $members $null $null @() $All $Top
    }
}

function Get-AzureADMSDeletedGroup {
    [CmdletBinding(DefaultParameterSetName = 'GetQuery')]
    param(
        [Parameter(ParameterSetName = 'GetById', Mandatory = $true, Position = 0)][string]$Id,
        [Parameter(ParameterSetName = 'GetQuery')][string]$Filter,
        [Parameter(ParameterSetName = 'GetVague')][string]$SearchString,
        [Parameter(ParameterSetName = 'GetQuery')][Parameter(ParameterSetName = 'GetVague')][bool]$All,
        [Parameter(ParameterSetName = 'GetQuery')][Parameter(ParameterSetName = 'GetVague')][Nullable[int]]$Top
    )
    Assert-Connected $PSCmdlet
    $tenant = Read-Tenant
    if ($PSCmdlet.ParameterSetName -eq 'GetById') {
        $group = Find-Group $tenant $Id $true
        if (-not $group) { Write-NotFound $PSCmdlet 'GetDeletedMSGroup' $Id; return }
        return ConvertTo-AadMsGroup $group
    }
    $groups = @(foreach ($g in $tenant.groups) { if ($g.deleted -eq $true) { ConvertTo-AadMsGroup $g } })
    Select-Directory $PSCmdlet 'GetDeletedMSGroups' $groups $Filter $SearchString @('DisplayName', 'Mail', 'MailNickname') $All $Top
}

function Restore-AzureADMSDeletedDirectoryObject {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true, Position = 0, ValueFromPipelineByPropertyName = $true)][string]$Id)
    process {
        Assert-Connected $PSCmdlet
        if (-not (Get-Context).IsAdmin) {
            $message = Get-GraphError 'RestoreAzureADMSDeletedDirectoryObject' 'Authorization_RequestDenied' 'Insufficient privileges to complete the operation.' 'Forbidden' 'Forbidden'
            $PSCmdlet.WriteError((New-ErrorRecord $message 'Microsoft.Open.MSGraph.Client.ApiException' 'NotSpecified' $Id))
            return
        }
        $tenant = Read-Tenant
        $group = Find-Group $tenant $Id $true
        if (-not $group) { Write-NotFound $PSCmdlet 'RestoreAzureADMSDeletedDirectoryObject' $Id; return }
        $group.deleted = $false
        if ($group.Contains('deletedDateTime')) { $group.Remove('deletedDateTime') }
        Save-Tenant $tenant
        [pscustomobject][ordered]@{
            Id          = [string]$group.id
            OdataType   = '#microsoft.graph.group'
            DisplayName = [string]$group.displayName
        }
    }
}

#endregion

#region applications and service principals

function Find-Application($Tenant, [string]$ObjectId) {
    foreach ($a in $Tenant.applications) { if ((Get-ApplicationObjectId $a) -ieq $ObjectId) { return $a } }
    return $null
}

function Get-ApplicationObjectId($Application) { return (New-DerivedGuid "application:$($Application.appId)").ToString() }

function Find-ServicePrincipal($Tenant, [string]$ObjectId) {
    foreach ($a in $Tenant.applications) { if ($a.servicePrincipal -and $a.servicePrincipal.id -ieq $ObjectId) { return $a } }
    return $null
}

function Assert-Administrator($Cmdlet, [string]$Operation) {
    Assert-Connected $Cmdlet
    if (-not (Get-Context).IsAdmin) {
        $message = Get-GraphError $Operation 'Authorization_RequestDenied' 'Insufficient privileges to complete the operation.' 'Forbidden' 'Forbidden'
        $Cmdlet.ThrowTerminatingError((New-ErrorRecord $message 'Microsoft.Open.AzureAD16.Client.ApiException' 'NotSpecified' $null))
    }
}

function Get-AppRoles($Tenant, [string]$ResourceAppId) {
    foreach ($a in $Tenant.applications) { if ($a.appId -ieq $ResourceAppId) { return @($a.appRoles) } }
    return @()
}

# RequiredResourceAccess objects (role ids) as apiPermissions (role values), and back.
function ConvertTo-ApiPermissions($Cmdlet, $Tenant, $RequiredResourceAccess) {
    foreach ($resource in @($RequiredResourceAccess)) {
        $roles = Get-AppRoles $Tenant $resource.ResourceAppId
        $values = foreach ($access in @($resource.ResourceAccess)) {
            $role = $roles | Where-Object { $_.id -ieq [string]$access.Id } | Select-Object -First 1
            if (-not $role) {
                $message = Get-GraphError 'SetApplication' 'Request_BadRequest' 'Property requiredResourceAccess.resourceAccess is invalid.' 'BadRequest' 'Bad Request'
                $Cmdlet.ThrowTerminatingError((New-ErrorRecord $message 'Microsoft.Open.AzureAD16.Client.ApiException' 'InvalidArgument' $access.Id))
            }
            $role.value
        }
        [ordered]@{ resourceAppId = [string]$resource.ResourceAppId; roles = @($values) }
    }
}

function ConvertTo-AadApplication($Tenant, $Application) {
    $access = foreach ($permission in @($Application.apiPermissions)) {
        $roles = Get-AppRoles $Tenant $permission.resourceAppId
        [pscustomobject]@{
            ResourceAppId  = [string]$permission.resourceAppId
            ResourceAccess = New-ObjectList @(foreach ($value in @($permission.roles)) {
                    [pscustomobject]@{ Id = [string](($roles | Where-Object { $_.value -eq $value } | Select-Object -First 1).id); Type = 'Role' } })
        }
    }
    [pscustomobject][ordered]@{
        ObjectId               = Get-ApplicationObjectId $Application
        ObjectType             = 'Application'
        AppId                  = [string]$Application.appId
        DisplayName            = [string]$Application.displayName
        KeyCredentials         = New-ObjectList @(foreach ($c in @($Application.certificates)) { ConvertTo-AadKeyCredential $c })
        RequiredResourceAccess = New-ObjectList $access
    }
}

function ConvertTo-AadKeyCredential($Certificate) {
    $x509 = [System.Security.Cryptography.X509Certificates.X509Certificate2]::new([Convert]::FromBase64String($Certificate.data))
    [pscustomobject][ordered]@{
        CustomKeyIdentifier = [Convert]::FromBase64String([Convert]::ToBase64String($x509.GetCertHash()))
        KeyId               = [string]$Certificate.keyId
        StartDate           = $x509.NotBefore.ToUniversalTime()
        EndDate             = $x509.NotAfter.ToUniversalTime()
        Type                = 'AsymmetricX509Cert'
        Usage               = 'Verify'
        Value               = $null
    }
}

function ConvertTo-AadServicePrincipal($Application) {
    [pscustomobject][ordered]@{
        ObjectId             = [string]$Application.servicePrincipal.id
        ObjectType           = 'ServicePrincipal'
        AppId                = [string]$Application.appId
        DisplayName          = [string]$Application.displayName
        AccountEnabled       = $true
        ServicePrincipalType = 'Application'
        AppRoles             = New-ObjectList @(foreach ($r in @($Application.appRoles)) {
                [pscustomobject][ordered]@{
                    AllowedMemberTypes = New-StringList @('Application'); Description = [string]$(if ($r.description) { $r.description } else { $r.displayName })
                    DisplayName = [string]$r.displayName; Id = [string]$r.id; IsEnabled = $true; Value = [string]$r.value
                } })
    }
}

function Get-AzureADApplication {
    [CmdletBinding(DefaultParameterSetName = 'GetQuery')]
    param(
        [Parameter(ParameterSetName = 'GetById', Mandatory = $true, Position = 0, ValueFromPipelineByPropertyName = $true)][string]$ObjectId,
        [Parameter(ParameterSetName = 'GetQuery')][string]$Filter,
        [Parameter(ParameterSetName = 'GetVague')][string]$SearchString,
        [Parameter(ParameterSetName = 'GetQuery')][Parameter(ParameterSetName = 'GetVague')][bool]$All,
        [Parameter(ParameterSetName = 'GetQuery')][Parameter(ParameterSetName = 'GetVague')][Nullable[int]]$Top
    )
    Assert-Connected $PSCmdlet
    $tenant = Read-Tenant
    if ($PSCmdlet.ParameterSetName -eq 'GetById') {
        $application = Find-Application $tenant $ObjectId
        if (-not $application) { Write-NotFound $PSCmdlet 'GetApplication' $ObjectId; return }
        return ConvertTo-AadApplication $tenant $application
    }
    $applications = @(foreach ($a in $tenant.applications) { if ($a.Contains('certificates')) { ConvertTo-AadApplication $tenant $a } })
    Select-Directory $PSCmdlet 'GetApplications' $applications $Filter $SearchString @('DisplayName') $All $Top
}

function New-AzureADApplication {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory = $true)][string]$DisplayName,
        [object[]]$RequiredResourceAccess,
        [string[]]$ReplyUrls,
        [string[]]$IdentifierUris,
        [Nullable[bool]]$AvailableToOtherTenants
    )
    Assert-Administrator $PSCmdlet 'NewApplication'
    $tenant = Read-Tenant
    $application = [ordered]@{
        appId          = [guid]::NewGuid().ToString()
        displayName    = $DisplayName
        certificates   = @()
        apiPermissions = @(ConvertTo-ApiPermissions $PSCmdlet $tenant $RequiredResourceAccess)
        consentGranted = $false
    }
    $tenant.applications = @($tenant.applications) + $application
    Save-Tenant $tenant
    ConvertTo-AadApplication $tenant $application
}

function Set-AzureADApplication {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory = $true, Position = 0, ValueFromPipelineByPropertyName = $true)][string]$ObjectId,
        [string]$DisplayName,
        [object[]]$RequiredResourceAccess
    )
    Assert-Administrator $PSCmdlet 'SetApplication'
    $tenant = Read-Tenant
    $application = Find-Application $tenant $ObjectId
    if (-not $application) { Write-NotFound $PSCmdlet 'SetApplication' $ObjectId; return }
    if ($DisplayName) { $application.displayName = $DisplayName }
    if ($PSBoundParameters.ContainsKey('RequiredResourceAccess')) { $application.apiPermissions = @(ConvertTo-ApiPermissions $PSCmdlet $tenant $RequiredResourceAccess) }
    Save-Tenant $tenant
}

function Remove-AzureADApplication {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true, Position = 0, ValueFromPipelineByPropertyName = $true)][string]$ObjectId)
    process {
        Assert-Administrator $PSCmdlet 'RemoveApplication'
        $tenant = Read-Tenant
        $application = Find-Application $tenant $ObjectId
        if (-not $application) { Write-NotFound $PSCmdlet 'RemoveApplication' $ObjectId; return }
        $tenant.applications = @($tenant.applications | Where-Object { $_.appId -ne $application.appId })
        Save-Tenant $tenant
    }
}

function Get-AzureADApplicationKeyCredential {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true, Position = 0, ValueFromPipelineByPropertyName = $true)][string]$ObjectId)
    Assert-Connected $PSCmdlet
    $application = Find-Application (Read-Tenant) $ObjectId
    if (-not $application) { Write-NotFound $PSCmdlet 'GetApplicationKeyCredentials' $ObjectId; return }
    foreach ($c in @($application.certificates)) { ConvertTo-AadKeyCredential $c }
}

function New-AzureADApplicationKeyCredential {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory = $true, Position = 0, ValueFromPipelineByPropertyName = $true)][string]$ObjectId,
        [string]$CustomKeyIdentifier,
        [string]$Type = 'AsymmetricX509Cert',
        [string]$Usage = 'Verify',
        [Parameter(Mandatory = $true)][string]$Value,
        [Nullable[datetime]]$StartDate,
        [Nullable[datetime]]$EndDate
    )
    Assert-Administrator $PSCmdlet 'NewApplicationKeyCredential'
    $tenant = Read-Tenant
    $application = Find-Application $tenant $ObjectId
    if (-not $application) { Write-NotFound $PSCmdlet 'NewApplicationKeyCredential' $ObjectId; return }
    try {
        if ($Type -ne 'AsymmetricX509Cert' -or $Usage -ne 'Verify') { throw 'Only a certificate (AsymmetricX509Cert, Verify) is kept.' }
        $x509 = [System.Security.Cryptography.X509Certificates.X509Certificate2]::new([Convert]::FromBase64String($Value))
    }
    catch {
        $message = Get-GraphError 'NewApplicationKeyCredential' 'Request_BadRequest' "Invalid value specified for property 'keyCredentials' of resource 'Application'." 'BadRequest' 'Bad Request'
        $PSCmdlet.ThrowTerminatingError((New-ErrorRecord $message 'Microsoft.Open.AzureAD16.Client.ApiException' 'InvalidArgument' $ObjectId))
    }
    $certificate = [ordered]@{ keyId = [guid]::NewGuid().ToString(); thumbprint = $x509.Thumbprint; data = [Convert]::ToBase64String($x509.RawData) }
    $application.certificates = @(@($application.certificates) | Where-Object { $_.thumbprint -ne $x509.Thumbprint }) + $certificate
    Save-Tenant $tenant
    ConvertTo-AadKeyCredential $certificate
}

function Get-AzureADServicePrincipal {
    [CmdletBinding(DefaultParameterSetName = 'GetQuery')]
    param(
        [Parameter(ParameterSetName = 'GetById', Mandatory = $true, Position = 0, ValueFromPipelineByPropertyName = $true)][string]$ObjectId,
        [Parameter(ParameterSetName = 'GetQuery')][string]$Filter,
        [Parameter(ParameterSetName = 'GetVague')][string]$SearchString,
        [Parameter(ParameterSetName = 'GetQuery')][Parameter(ParameterSetName = 'GetVague')][bool]$All,
        [Parameter(ParameterSetName = 'GetQuery')][Parameter(ParameterSetName = 'GetVague')][Nullable[int]]$Top
    )
    Assert-Connected $PSCmdlet
    $tenant = Read-Tenant
    if ($PSCmdlet.ParameterSetName -eq 'GetById') {
        $application = Find-ServicePrincipal $tenant $ObjectId
        if (-not $application) { Write-NotFound $PSCmdlet 'GetServicePrincipal' $ObjectId; return }
        return ConvertTo-AadServicePrincipal $application
    }
    $principals = @(foreach ($a in $tenant.applications) { if ($a.servicePrincipal) { ConvertTo-AadServicePrincipal $a } })
    Select-Directory $PSCmdlet 'GetServicePrincipals' $principals $Filter $SearchString @('DisplayName') $All $Top
}

function New-AzureADServicePrincipal {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true)][string]$AppId, [string[]]$Tags)
    Assert-Administrator $PSCmdlet 'NewServicePrincipal'
    $tenant = Read-Tenant
    $application = $tenant.applications | Where-Object { $_.appId -ieq $AppId } | Select-Object -First 1
    if (-not $application -or $application.servicePrincipal) {
        $reason = if ($application) { 'Another object with the same value for property servicePrincipalNames already exists.' } else { "The appId '$AppId' of the service principal does not reference a valid application object." }
        $message = Get-GraphError 'NewServicePrincipal' 'Request_BadRequest' $reason 'BadRequest' 'Bad Request'
        $PSCmdlet.ThrowTerminatingError((New-ErrorRecord $message 'Microsoft.Open.AzureAD16.Client.ApiException' 'InvalidArgument' $AppId))
    }
    $application.servicePrincipal = [ordered]@{ id = [guid]::NewGuid().ToString(); appRoleAssignments = @() }
    Save-Tenant $tenant
    ConvertTo-AadServicePrincipal $application
}

# -ObjectId and -PrincipalId: the service principal the role is granted to; -ResourceId: the resource's service
# principal; -Id: the application role of the resource.
function New-AzureADServiceAppRoleAssignment {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory = $true)][string]$ObjectId,
        [Parameter(Mandatory = $true)][string]$PrincipalId,
        [Parameter(Mandatory = $true)][string]$ResourceId,
        [Parameter(Mandatory = $true)][string]$Id
    )
    Assert-Administrator $PSCmdlet 'NewServiceAppRoleAssignment'
    $tenant = Read-Tenant
    $application = Find-ServicePrincipal $tenant $PrincipalId
    $resource = Find-ServicePrincipal $tenant $ResourceId
    if (-not $application -or $ObjectId -ine $PrincipalId) { Write-NotFound $PSCmdlet 'NewServiceAppRoleAssignment' $ObjectId; return }
    $role = @($resource.appRoles) | Where-Object { $_.id -ieq $Id } | Select-Object -First 1
    $granted = Get-AzureADServiceAppRoleAssignedTo -ObjectId $PrincipalId
    $reason = if (-not $role) { "Permission being assigned was not found on application '$ResourceId'." }
    elseif (@($granted | Where-Object { $_.Id -ieq $Id -and $_.ResourceId -ieq $ResourceId }).Count -gt 0) { 'Permission being assigned already exists on the object' }
    if ($reason) {
        $message = Get-GraphError 'NewServiceAppRoleAssignment' 'Request_BadRequest' $reason 'BadRequest' 'Bad Request'
        $PSCmdlet.ThrowTerminatingError((New-ErrorRecord $message 'Microsoft.Open.AzureAD16.Client.ApiException' 'InvalidArgument' $Id))
    }
    $assignment = [ordered]@{ id = [guid]::NewGuid().ToString(); appRoleId = $role.id; resourceId = $resource.servicePrincipal.id; createdDateTime = [DateTime]::UtcNow.ToString('o') }
    $application.servicePrincipal.appRoleAssignments = @($application.servicePrincipal.appRoleAssignments) + $assignment
    Save-Tenant $tenant
    ConvertTo-AadAssignment $tenant $application $assignment
}

function ConvertTo-AadAssignment($Tenant, $Application, $Assignment) {
    [pscustomobject][ordered]@{
        ObjectId            = [string]$Assignment.id
        ObjectType          = 'AppRoleAssignment'
        CreationTimestamp   = $Assignment.createdDateTime
        Id                  = [string]$Assignment.appRoleId
        PrincipalDisplayName = [string]$Application.displayName
        PrincipalId         = [string]$Application.servicePrincipal.id
        PrincipalType       = 'ServicePrincipal'
        ResourceDisplayName = [string](Find-ServicePrincipal $Tenant $Assignment.resourceId).displayName
        ResourceId          = [string]$Assignment.resourceId
    }
}

# The application roles granted to a service principal: its appRoleAssignments, and the roles of its application's
# apiPermissions once consent was granted (as the sign-in stand-in puts them in its tokens).
function Get-AzureADServiceAppRoleAssignedTo {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true, Position = 0, ValueFromPipelineByPropertyName = $true)][string]$ObjectId, [bool]$All, [Nullable[int]]$Top)
    Assert-Connected $PSCmdlet
    $tenant = Read-Tenant
    $application = Find-ServicePrincipal $tenant $ObjectId
    if (-not $application) { Write-NotFound $PSCmdlet 'GetServiceAppRoleAssignedTo' $ObjectId; return }
    foreach ($a in @($application.servicePrincipal.appRoleAssignments)) { ConvertTo-AadAssignment $tenant $application $a }
    if ($application.consentGranted -ne $true) { return }
    foreach ($permission in @($application.apiPermissions)) {
        $resource = $tenant.applications | Where-Object { $_.appId -ieq $permission.resourceAppId } | Select-Object -First 1
        foreach ($value in @($permission.roles)) {
            $role = @($resource.appRoles) | Where-Object { $_.value -eq $value } | Select-Object -First 1
            if (-not $role -or @($application.servicePrincipal.appRoleAssignments | Where-Object { $_.appRoleId -ieq $role.id -and $_.resourceId -ieq $resource.servicePrincipal.id }).Count -gt 0) { continue }
            ConvertTo-AadAssignment $tenant $application ([ordered]@{ id = (New-DerivedGuid "consent:$($application.appId):$($role.id)").ToString(); appRoleId = $role.id; resourceId = $resource.servicePrincipal.id; createdDateTime = $null })
        }
    }
}

#endregion

Export-ModuleMember -Function @(
    'Connect-AzureAD', 'Disconnect-AzureAD',
    'Get-AzureADDomain', 'Get-AzureADTenantDetail',
    'Get-AzureADUser', 'Get-AzureADUserLicenseDetail', 'Get-AzureADSubscribedSku',
    'Get-AzureADGroup', 'Get-AzureADMSGroup', 'Get-AzureADGroupMember',
    'Get-AzureADMSDeletedGroup', 'Restore-AzureADMSDeletedDirectoryObject',
    'Get-AzureADApplication', 'New-AzureADApplication', 'Set-AzureADApplication', 'Remove-AzureADApplication',
    'Get-AzureADApplicationKeyCredential', 'New-AzureADApplicationKeyCredential',
    'Get-AzureADServicePrincipal', 'New-AzureADServicePrincipal',
    'New-AzureADServiceAppRoleAssignment', 'Get-AzureADServiceAppRoleAssignedTo')
