# Installs the PowerShell modules that modern authentication needs: AzureAD, and ExchangeOnlineManagement 2.0.3.
# The set-up wizard runs it (powershell.exe "& '<folder>\InstallPrerequisite.ps1'") when one of them is missing.
Install-Module -Name AzureAD -Force
Install-Module -Name ExchangeOnlineManagement -RequiredVersion 2.0.3 -Force
