# Registers the backup's application in Azure AD for modern authentication, with its certificate and the API
# permissions the backup needs, and gives the account that signs in the Exchange Online roles of the backup.
# The set-up wizard runs it: powershell.exe "& '<folder>\RegisterAppWithMFAUserAndCertAuth_Office365.ps1' -CommandName '<command>'"
#   <command> is NewCertificate:<password> (a self-signed certificate is made and left beside this script as
#   <domain>.pfx, protected by the password, and <domain>.cer, <domain> being the domain of the account) or
#   ExistingCertificate:<path of the .cer file>.
# A global administrator of the tenant signs in (Get-Credential). What it prints is what the wizard reads: on success
# the one line "Application is registered successfully. Please navigate to <consent link> and grant the permissions
# assigned for <account>", else one of the markers OneDrive_Can_Not_Connect_Azure (the sign-in failed),
# Cannot_get_company_role (the account is no administrator of the organization), Cannot_get_compliace_role (the
# account could not join Compliance Management), Server_busy_Exception_try_again, or the error.
param([string]$CommandName)

$ErrorActionPreference = 'Stop'
$command, $value = $CommandName -split ':', 2
$permissions = [ordered]@{
    '00000003-0000-0ff1-ce00-000000000000' = 'Sites.FullControl.All', 'User.ReadWrite.All'
    '00000002-0000-0ff1-ce00-000000000000' = 'Exchange.ManageAsApp', 'full_access_as_app'
    '00000003-0000-0000-c000-000000000000' = 'Calendars.Read', 'Contacts.Read', 'Directory.Read.All', 'Files.ReadWrite.All',
        'Group.Read.All', 'Mail.Read', 'Notes.Read.All', 'People.Read.All', 'Sites.FullControl.All', 'User.Read.All'
}

$credential = Get-Credential -Message 'Sign in as a global administrator of the tenant'
$account = $credential.UserName
try {
    Connect-AzureAD -Credential $credential | Out-Null
    Connect-ExchangeOnline -Credential $credential -ShowBanner:$false
}
catch {
    'OneDrive_Can_Not_Connect_Azure'
    return
}

try {
    try {
        $administrators = Get-RoleGroupMember -Identity 'Organization Management'
    }
    catch {
        $administrators = @()
    }
    if (-not ($administrators | Where-Object WindowsLiveID -eq $account)) {
        'Cannot_get_company_role'
        return
    }
    try {
        if (-not (Get-RoleGroupMember -Identity 'Compliance Management' | Where-Object WindowsLiveID -eq $account)) {
            Add-RoleGroupMember -Identity 'Compliance Management' -Member $account
        }
    }
    catch {
        'Cannot_get_compliace_role'
        return
    }

    if ($command -eq 'NewCertificate') {
        $domain = $account.Substring($account.IndexOf('@') + 1)
        $key = [System.Security.Cryptography.RSA]::Create(2048)
        $request = [System.Security.Cryptography.X509Certificates.CertificateRequest]::new("CN=Pellara Office 365 backup ($domain)", $key,
            [System.Security.Cryptography.HashAlgorithmName]::SHA256, [System.Security.Cryptography.RSASignaturePadding]::Pkcs1)
        $certificate = $request.CreateSelfSigned([DateTimeOffset]::Now.AddDays(-1), [DateTimeOffset]::Now.AddYears(5))
        [System.IO.File]::WriteAllBytes((Join-Path $PSScriptRoot "$domain.pfx"), $certificate.Export('Pfx', $value))
        [System.IO.File]::WriteAllBytes((Join-Path $PSScriptRoot "$domain.cer"), $certificate.Export('Cert'))
    }
    else {
        $certificate = [System.Security.Cryptography.X509Certificates.X509Certificate2]::new($value)
    }

    $access = foreach ($resource in $permissions.Keys) {
        $roles = (Get-AzureADServicePrincipal -Filter "AppId eq '$resource'").AppRoles
        @{ ResourceAppId = $resource; ResourceAccess = @(foreach ($role in $permissions[$resource]) {
                    @{ Id = ($roles | Where-Object { $_.Value -eq $role }).Id; Type = 'Role' }
                }) }
    }
    $application = New-AzureADApplication -DisplayName 'Pellara Office 365 backup' -RequiredResourceAccess $access
    New-AzureADApplicationKeyCredential -ObjectId $application.ObjectId -Type AsymmetricX509Cert -Usage Verify `
        -Value ([Convert]::ToBase64String($certificate.GetRawCertData())) -StartDate $certificate.NotBefore -EndDate $certificate.NotAfter | Out-Null
    New-AzureADServicePrincipal -AppId $application.AppId | Out-Null
    $tenantId = (Get-AzureADTenantDetail).ObjectId
    "Application is registered successfully. Please navigate to https://login.microsoftonline.com/$tenantId/adminconsent?client_id=$($application.AppId) and grant the permissions assigned for $account"
}
catch {
    if ($_.Exception.Message -match 'busy|throttl|TooManyRequests') { 'Server_busy_Exception_try_again' } else { $_.Exception.Message }
}
