# Stand-in for the on-premises Exchange Management Shell cmdlets (Exchange 2007 to 2016) that MonadMgrDll's
# MWInvoke runs, shared by the two snap-in modules beside this file, which dot-source it after setting
# $script:Generation (2007, or 2010 for the E2010 snap-in of Exchange 2010 to 2016).
#
# They work on the organization described in <O365_STANDIN_ROOT>/exchange-onprem.json (format in the README):
# servers, storage groups, mailbox and public folder databases with their state, users, mailboxes with their
# folders and items, and the .edb files that a file-level restore left on disk. Each cmdlet reads the file,
# checks as the real one would (an unknown or ambiguous identity, a server of the other Exchange generation,
# a mounted database that is to be removed, a restore without a mounted recovery database, ...), writes
# what it changed back, and returns objects with the properties MWInvoke reads. "Not found" and refusals
# are non-terminating errors, as Exchange writes them.
Set-StrictMode -Off

$script:StateFile = Join-Path $env:O365_STANDIN_ROOT 'exchange-onprem.json'
$script:ShellName = if ($script:Generation -eq 2007) { 'Exchange 2007' } else { 'Exchange 2010 or later' }

function Get-State {
    Get-Content -Raw -LiteralPath $script:StateFile | ConvertFrom-Json -AsHashtable
}

# Runs $Change on the state under a lock shared by every process that uses this file, then writes it back.
function Update-State([scriptblock]$Change) {
    $hash = [Convert]::ToHexString([Security.Cryptography.SHA256]::HashData([Text.Encoding]::UTF8.GetBytes($script:StateFile)))
    $lockPath = Join-Path ([IO.Path]::GetTempPath()) ('exchange-onprem-' + $hash.Substring(0, 16) + '.lock')
    $deadline = [DateTime]::UtcNow.AddSeconds(60)
    $lock = $null
    while (-not $lock) {
        try { $lock = [IO.File]::Open($lockPath, 'OpenOrCreate', 'ReadWrite', 'None') }
        catch [IO.IOException] { if ([DateTime]::UtcNow -gt $deadline) { throw }; Start-Sleep -Milliseconds 20 }
    }
    try {
        $state = Get-State
        & $Change $state
        $temp = "$($script:StateFile).$PID.tmp"
        $state | ConvertTo-Json -Depth 32 | Set-Content -LiteralPath $temp -Encoding utf8NoBOM
        [IO.File]::Move($temp, $script:StateFile, $true)
    }
    finally { $lock.Dispose() }
}

function Add-Entry($state, [string]$Key, $Entry) {
    $state[$Key] = @(@($state[$Key]) | Where-Object { $null -ne $_ }) + @($Entry)
}

function Write-Refusal([string]$Message, [string]$Id, $Target, [string]$Category = 'InvalidOperation') {
    Write-Error -Message $Message -ErrorId $Id -Category $Category -TargetObject $Target
}

function Write-NotFound([string]$What, $Identity) {
    Write-Refusal "The operation couldn't be performed because object '$Identity' couldn't be found ($What)." 'ManagementObjectNotFoundException' $Identity 'ObjectNotFound'
}

function Get-Generation($Server) {
    if ([int](($Server.version -split '\.')[0]) -ge 14) { 2010 } else { 2007 }
}

# True if the server runs the Exchange generation of this shell; else an error.
function Test-Generation($State, [string]$ServerName) {
    $server = $State.servers | Where-Object { $_.name -eq $ServerName } | Select-Object -First 1
    if ((Get-Generation $server) -eq $script:Generation) { return $true }
    Write-Refusal "Server '$ServerName' runs Exchange $($server.version); it can't be managed from the $($script:ShellName) Management Shell." 'ServerVersionMismatch' $ServerName
    $false
}

function Resolve-Server($State, [string]$Identity) {
    $server = $State.servers | Where-Object { $_.name -eq $Identity -or $_.fqdn -eq $Identity } | Select-Object -First 1
    if (-not $server) { Write-NotFound 'Exchange server' $Identity }
    $server
}

function Get-DatabaseIdentity($Db) {
    if ($Db.storageGroup) { "$($Db.server)\$($Db.storageGroup)\$($Db.name)" } else { $Db.name }
}

# The one database (mailbox, public folder, or either when $Public is $null) that the identity names.
function Resolve-Database($State, [string]$Identity, $Public) {
    $found = @($State.databases | Where-Object {
        ($null -eq $Public -or [bool]$_.public -eq $Public) -and
        ($Identity -eq $_.name -or $Identity -eq $_.guid -or $Identity -eq (Get-DatabaseIdentity $_)) })
    $what = if ($null -eq $Public) { 'database' } elseif ($Public) { 'public folder database' } else { 'mailbox database' }
    if ($found.Count -eq 0) { Write-NotFound $what $Identity; return }
    if ($found.Count -gt 1) { Write-Refusal "'$Identity' names more than one $what; give it as <server>\<storage group>\<name>." 'AmbiguousIdentity' $Identity; return }
    if (Test-Generation $State $found[0].server) { $found[0] }
}

function Resolve-StorageGroup($State, [string]$Identity) {
    $found = @($State.storageGroups | Where-Object { $Identity -eq $_.name -or $Identity -eq $_.guid -or $Identity -eq "$($_.server)\$($_.name)" })
    if ($found.Count -eq 0) { Write-NotFound 'storage group' $Identity; return }
    if ($found.Count -gt 1) { Write-Refusal "'$Identity' names more than one storage group; give it as <server>\<name>." 'AmbiguousIdentity' $Identity; return }
    if (Test-Generation $State $found[0].server) { $found[0] }
}

# All mailboxes: the listed ones, and those of each block ("count": n), numbered 0001 to n in place of {n}.
function Get-AllMailboxes($State) {
    $listed = @($State.mailboxes | Where-Object { $_ -and -not $_['count'] })
    $seen = @{}
    foreach ($m in $listed) { $seen["$($m.database)|$($m.guid)"] = $true; $m }
    foreach ($block in @($State.mailboxes | Where-Object { $_ -and $_['count'] })) {
        for ($n = 1; $n -le $block['count']; $n++) {
            $m = [ordered]@{}
            foreach ($key in $block.Keys) {
                if ($key -ne 'count') { $m[$key] = if ($block[$key] -is [string]) { $block[$key].Replace('{n}', $n.ToString('0000')) } else { $block[$key] } }
            }
            if (-not $seen["$($m.database)|$($m.guid)"]) { $m['block'] = $block; $m }
        }
    }
}

# A mailbox of a block becomes a listed one (a copy) before it is changed.
function Set-MailboxListed($State, $Mailbox) {
    if (-not $Mailbox.block) { return $Mailbox }
    $Mailbox.Remove('block')
    $copy = $Mailbox | ConvertTo-Json -Depth 16 | ConvertFrom-Json -AsHashtable
    Add-Entry $State 'mailboxes' $copy
    $copy
}

function Get-DatabaseByName($State, [string]$Name) {
    $State.databases | Where-Object { $_.name -eq $Name } | Select-Object -First 1
}

function Find-LiveMailbox($State, [string]$Identity) {
    $user = $State.users | Where-Object { $Identity -in @($_.name, $_.userPrincipalName, $_.samAccountName) } | Select-Object -First 1
    $recovery = @($State.databases | Where-Object { $_.recovery } | ForEach-Object { $_.name })
    @(Get-AllMailboxes $State | Where-Object {
        $_.database -notin $recovery -and
        ($Identity -in @($_.guid, $_.alias, $_.displayName, $_.user) -or ($user -and $_.user -eq $user.userPrincipalName)) })
}

# Item count and bytes (an item without a size counts 1 KB).
function Measure-Items($Mailbox) {
    $count = 0; $bytes = [long]0
    foreach ($f in @($Mailbox.folders)) { foreach ($i in @($f.items)) { if ($i) { $count++; $bytes += if ($i.size) { [long]$i.size } else { 1024 } } } }
    $count, $bytes
}

# TotalItemSize as each generation prints it: 2007 "<bytes>B", 2010 and later "4.823 MB (5,057,398 bytes)".
function Format-Size([long]$Bytes) {
    if ($script:Generation -eq 2007) { return "$($Bytes)B" }
    $units = 'B', 'KB', 'MB', 'GB', 'TB'
    $value = [double]$Bytes; $u = 0
    while ($value -ge 1024 -and $u -lt 4) { $value /= 1024; $u++ }
    $inv = [Globalization.CultureInfo]::InvariantCulture
    '{0} {1} ({2} bytes)' -f $value.ToString('G4', $inv), $units[$u], $Bytes.ToString('N0', $inv)
}

function Get-PlainText([securestring]$Secure) {
    [Net.NetworkCredential]::new('', $Secure).Password
}

function ConvertTo-DatabaseObject($State, $Db, [bool]$Status) {
    $o = [ordered]@{
        Name = $Db.name; Guid = [guid]$Db.guid; Identity = Get-DatabaseIdentity $Db
        Server = $Db.server; ServerName = $Db.server
        Recovery = [bool]$Db.recovery; AllowFileRestore = [bool]$Db.allowFileRestore; EdbFilePath = $Db.edbFilePath
        Mounted = if ($Status) { [bool]$Db.mounted } else { $null }
        BackupInProgress = if ($Status) { [bool]$Db.backupInProgress } else { $null }
        LastFullBackup = $Db.lastFullBackup; LastIncrementalBackup = $Db.lastIncrementalBackup
    }
    if ($script:Generation -eq 2007) {
        $o.StorageGroup = "$($Db.server)\$($Db.storageGroup)"; $o.StorageGroupName = $Db.storageGroup
    }
    else {
        $o.MasterType = 'Server'; $o.MasterServerOrAvailabilityGroup = $Db.server
    }
    if ($Db.recovery) { $o.MailboxDatabaseToRecover = $Db.databaseToRecover }
    [pscustomobject]$o
}

function Get-DatabaseList([bool]$Public, [string]$Identity, [string]$Server, [bool]$Status) {
    $state = Get-State
    if ($Identity) {
        $db = Resolve-Database $state $Identity $Public
        if ($db) { ConvertTo-DatabaseObject $state $db $Status }
        return
    }
    if ($Server) {
        $srv = Resolve-Server $state $Server
        if (-not $srv -or -not (Test-Generation $state $srv.name)) { return }
    }
    foreach ($db in @($state.databases | Where-Object { $_ -and [bool]$_.public -eq $Public })) {
        $srvOf = $state.servers | Where-Object { $_.name -eq $db.server } | Select-Object -First 1
        if ((Get-Generation $srvOf) -ne $script:Generation) { continue }
        if ($Server -and $db.server -ne $srv.name) { continue }
        ConvertTo-DatabaseObject $state $db $Status
    }
}

function Get-MailboxDatabase {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity, [string]$Server, [switch]$Status)
    Get-DatabaseList $false $Identity $Server $Status.IsPresent
}

function Get-PublicFolderDatabase {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity, [string]$Server, [switch]$Status)
    Get-DatabaseList $true $Identity $Server $Status.IsPresent
}

function Set-DatabaseFileRestore([bool]$Public, [string]$Identity, $AllowFileRestore) {
    Update-State {
        param($s)
        $db = Resolve-Database $s $Identity $Public
        if ($db -and $null -ne $AllowFileRestore) { $db.allowFileRestore = [bool]$AllowFileRestore }
    }
}

function Set-MailboxDatabase {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [Nullable[bool]]$AllowFileRestore)
    Set-DatabaseFileRestore $false $Identity $AllowFileRestore
}

function Set-PublicFolderDatabase {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [Nullable[bool]]$AllowFileRestore)
    Set-DatabaseFileRestore $true $Identity $AllowFileRestore
}

# Mounting a recovery database that holds nothing yet opens the .edb file that a restore left at its
# EdbFilePath (it must be a backup of the database it recovers); without one, -Force makes it empty.
function Mount-Database {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [switch]$AcceptDataLoss, [switch]$Force)
    Update-State {
        param($s)
        $db = Resolve-Database $s $Identity $null
        if (-not $db) { return }
        if ($db.mounted) { Write-Warning "Database '$(Get-DatabaseIdentity $db)' is already mounted."; return }
        if ($db.recovery -and -not @(Get-AllMailboxes $s | Where-Object { $_.database -eq $db.name })) {
            $file = $s.edbFiles | Where-Object { $_ -and $_.path -eq $db.edbFilePath } | Select-Object -First 1
            $original = $s.databases | Where-Object { $_.guid -eq $db.databaseToRecover } | Select-Object -First 1
            if ($file -and -not ($original -and $file.database -in @($original.name, $original.guid, (Get-DatabaseIdentity $original)))) {
                Write-Refusal "Couldn't mount '$($db.name)': the database file '$($file.path)' is a backup of '$($file.database)', not of the database it recovers." 'DatabaseSignatureMismatch' $Identity
                return
            }
            if (-not $file -and -not $Force) {
                Write-Refusal "Couldn't mount '$($db.name)': no database file at '$($db.edbFilePath)'." 'DatabaseFileNotFound' $Identity
                return
            }
            foreach ($m in @($file.mailboxes | Where-Object { $_ })) {
                $copy = $m | ConvertTo-Json -Depth 16 | ConvertFrom-Json -AsHashtable
                $copy.database = $db.name
                Add-Entry $s 'mailboxes' $copy
            }
        }
        $db.mounted = $true
    }
}

function Dismount-Database {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity)
    Update-State {
        param($s)
        $db = Resolve-Database $s $Identity $null
        if (-not $db) { return }
        if (-not $db.mounted) { Write-Warning "Database '$(Get-DatabaseIdentity $db)' is already dismounted."; return }
        $db.mounted = $false
    }
}

function Get-StorageGroup {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity, [string]$Server, [switch]$Status)
    $state = Get-State
    $groups = if ($Identity) { Resolve-StorageGroup $state $Identity } else { @($state.storageGroups | Where-Object { $_ }) }
    if ($Server) {
        $srv = Resolve-Server $state $Server
        if (-not $srv -or -not (Test-Generation $state $srv.name)) { return }
        $groups = @($groups | Where-Object { $_.server -eq $srv.name })
    }
    foreach ($g in @($groups | Where-Object { $_ })) {
        [pscustomobject]@{
            Name = $g.name; Guid = [guid]$g.guid; Identity = "$($g.server)\$($g.name)"; Server = $g.server
            Recovery = [bool]$g.recovery; LogFolderPath = $g.logFolderPath; SystemFolderPath = $g.systemFolderPath
            HasLocalCopy = [bool]$g.copyStatus
        }
    }
}

# A recovery storage group: one per server.
function New-StorageGroup {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)][string]$Server, [switch]$Recovery,
          [string]$LogFolderPath, [string]$SystemFolderPath)
    Update-State {
        param($s)
        $srv = Resolve-Server $s $Server
        if (-not $srv -or -not (Test-Generation $s $srv.name)) { return }
        if ($s.storageGroups | Where-Object { $_.server -eq $srv.name -and $_.name -eq $Name }) {
            Write-Refusal "Storage group '$Name' already exists on server '$($srv.name)'." 'StorageGroupExists' $Name 'ResourceExists'; return
        }
        if ($Recovery -and ($s.storageGroups | Where-Object { $_.server -eq $srv.name -and $_.recovery })) {
            Write-Refusal "Server '$($srv.name)' already has a recovery storage group; it can have only one." 'RecoveryStorageGroupExists' $Name 'ResourceExists'; return
        }
        $path = if ($srv.dataPath) { "$($srv.dataPath)\$Name" } else { "C:\Program Files\Microsoft\Exchange Server\Mailbox\$Name" }
        $group = [ordered]@{
            name = $Name; guid = [guid]::NewGuid().ToString(); server = $srv.name; recovery = $Recovery.IsPresent
            logFolderPath = if ($LogFolderPath) { $LogFolderPath } else { $path }
            systemFolderPath = if ($SystemFolderPath) { $SystemFolderPath } else { $path }
        }
        Add-Entry $s 'storageGroups' $group
        [pscustomobject]@{ Name = $Name; Guid = [guid]$group.guid; Identity = "$($srv.name)\$Name"; Server = $srv.name; Recovery = $group.recovery; LogFolderPath = $group.logFolderPath; SystemFolderPath = $group.systemFolderPath }
    }
}

function Remove-StorageGroup {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity)
    Update-State {
        param($s)
        $group = Resolve-StorageGroup $s $Identity
        if (-not $group) { return }
        $inside = @($s.databases | Where-Object { $_.server -eq $group.server -and $_.storageGroup -eq $group.name })
        if ($inside) {
            Write-Refusal "Storage group '$($group.name)' still holds database(s) $(($inside | ForEach-Object { "'$($_.name)'" }) -join ', '); remove them first." 'StorageGroupNotEmpty' $Identity; return
        }
        $s.storageGroups = @($s.storageGroups | Where-Object { -not [object]::ReferenceEquals($_, $group) })
    }
}

# Copy status of continuous replication (LCR/CCR); a group without it reports NotConfigured.
function Get-StorageGroupCopyStatus {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Identity)
    $state = Get-State
    $group = Resolve-StorageGroup $state $Identity
    if (-not $group) { return }
    [pscustomobject]@{
        Identity = "$($group.server)\$($group.name)"; StorageGroupName = $group.name
        SummaryCopyStatus = if ($group.copyStatus) { $group.copyStatus } else { 'NotConfigured' }
    }
}

# Exchange 2007's form: a database in a recovery storage group that recovers a database of the same server generation.
function New-MailboxDatabase {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)][string]$StorageGroup,
          [string]$MailboxDatabaseToRecover, [string]$EdbFilePath)
    Update-State {
        param($s)
        $group = Resolve-StorageGroup $s $StorageGroup
        if (-not $group) { return }
        if ($s.databases | Where-Object { $_.server -eq $group.server -and $_.storageGroup -eq $group.name -and $_.name -eq $Name }) {
            Write-Refusal "Database '$Name' already exists in storage group '$($group.name)'." 'DatabaseExists' $Name 'ResourceExists'; return
        }
        $original = $null
        if ($MailboxDatabaseToRecover) {
            $original = Resolve-Database $s $MailboxDatabaseToRecover $false
            if (-not $original) { return }
            if ($original.recovery) { Write-Refusal "'$($original.name)' is itself a recovery database." 'RecoverRecoveryDatabase' $MailboxDatabaseToRecover; return }
            if (-not $group.recovery) {
                Write-Refusal "Storage group '$($group.name)' is not a recovery storage group; only a recovery storage group can hold a database to recover." 'NotRecoveryStorageGroup' $StorageGroup; return
            }
            $others = @($s.databases | Where-Object { $_.storageGroup -eq $group.name -and $_.server -eq $group.server } | ForEach-Object {
                $o = $_.databaseToRecover; $s.databases | Where-Object { $_.guid -eq $o } } | Where-Object { $_.storageGroup -ne $original.storageGroup -or $_.server -ne $original.server })
            if ($others) { Write-Refusal "A recovery storage group holds databases of one storage group only; '$($group.name)' already recovers '$($others[0].storageGroup)'." 'RecoveryStorageGroupInUse' $Name; return }
        }
        elseif ($group.recovery) {
            Write-Refusal "A database in recovery storage group '$($group.name)' must name the database it recovers (-MailboxDatabaseToRecover)." 'MissingDatabaseToRecover' $Name; return
        }
        $db = [ordered]@{
            name = $Name; guid = [guid]::NewGuid().ToString(); server = $group.server; storageGroup = $group.name
            public = $false; recovery = [bool]$group.recovery; mounted = $false; allowFileRestore = [bool]$group.recovery; backupInProgress = $false
            lastFullBackup = $null; lastIncrementalBackup = $null
            edbFilePath = if ($EdbFilePath) { $EdbFilePath } else { "$($group.systemFolderPath)\$Name.edb" }
        }
        if ($original) { $db.databaseToRecover = $original.guid }
        Add-Entry $s 'databases' $db
        ConvertTo-DatabaseObject $s $db $false
    }
}

# A mounted database cannot be removed, nor one that still holds mailboxes (a recovery database's go with it).
function Remove-MailboxDatabase {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity)
    Update-State {
        param($s)
        $db = Resolve-Database $s $Identity $false
        if (-not $db) { return }
        if ($db.mounted) { Write-Refusal "Database '$(Get-DatabaseIdentity $db)' is mounted; dismount it before removing it." 'DatabaseMounted' $Identity; return }
        $held = @($s.mailboxes | Where-Object { $_ -and $_.database -eq $db.name })
        if ($held -and -not $db.recovery) {
            Write-Refusal "Database '$(Get-DatabaseIdentity $db)' holds $($held.Count) mailbox(es); move or remove them first." 'DatabaseNotEmpty' $Identity; return
        }
        $s.mailboxes = @($s.mailboxes | Where-Object { $_ -and $_.database -ne $db.name })
        $s.databases = @($s.databases | Where-Object { -not [object]::ReferenceEquals($_, $db) })
    }
}

function Get-MailboxStatistics {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Database)
    $state = Get-State
    $db = Resolve-Database $state $Database $false
    if (-not $db) { return }
    if (-not $db.mounted) { Write-Refusal "Database '$(Get-DatabaseIdentity $db)' is not mounted." 'DatabaseNotMounted' $Database; return }
    $mailboxes = @(Get-AllMailboxes $state | Where-Object { $_.database -eq $db.name })
    $dbs = @{}
    foreach ($d in @($state.databases | Where-Object { $_ })) { $dbs[$d.name] = $d }
    foreach ($m in $mailboxes) {
        $dbOf = $dbs[$m.database]
        $count, $bytes = Measure-Items $m
        $o = [ordered]@{
            DisplayName = $m.displayName; MailboxGuid = [guid]$m.guid; ItemCount = $count
            TotalItemSize = Format-Size $bytes; Database = Get-DatabaseIdentity $dbOf; ServerName = $dbOf.server
        }
        if ($script:Generation -eq 2007) { $o.StorageGroupName = $dbOf.storageGroup }
        [pscustomobject]$o
    }
}

# True if the folder path matches one of the patterns ("\Inbox", "Inbox", "\Inbox\*" for the folder and those under it).
function Test-FolderMatch([string]$Folder, [string[]]$Patterns) {
    foreach ($p in $Patterns) {
        $p = $p.Trim().TrimStart('\')
        if ($p.EndsWith('\*')) { $base = $p.Substring(0, $p.Length - 2); if ($Folder -eq $base -or $Folder -like "$base\*") { return $true } }
        elseif ($Folder -eq $p) { return $true }
    }
    $false
}

function Test-AnyKeyword([string[]]$Texts, [string[]]$Keywords) {
    foreach ($k in $Keywords) { foreach ($t in $Texts) { if ($t -and $t.IndexOf($k, [StringComparison]::OrdinalIgnoreCase) -ge 0) { return $true } } }
    $false
}

# Copies the items of the mailbox in the recovery database that pass the filters into the live mailbox (into the
# same folders, or under -TargetFolder), leaving out items it already holds. It needs the recovery database
# mounted and the live mailbox's database mounted. -ValidateOnly checks and copies nothing.
function Restore-Mailbox {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [Parameter(Mandatory)][string]$RSGDatabase, [string]$RSGMailbox,
          [string[]]$IncludeFolders, [string[]]$ExcludeFolders, [Nullable[DateTime]]$StartDate, [Nullable[DateTime]]$EndDate,
          [string[]]$SubjectKeywords, [string[]]$ContentKeywords, [string[]]$AttachmentFilenames, [string[]]$AllContentKeywords,
          [int]$Locale, [string]$GlobalCatalog, [string]$TargetFolder, [string]$ReportFile, [int]$BadItemLimit, [int]$MaxThreads,
          [switch]$ValidateOnly)
    $state = Get-State
    $targets = @(Find-LiveMailbox $state $Identity)
    if ($targets.Count -ne 1) {
        if ($targets) { Write-Refusal "'$Identity' names more than one mailbox." 'AmbiguousIdentity' $Identity } else { Write-NotFound 'mailbox' $Identity }
        return
    }
    $target = $targets[0]
    $rdb = Resolve-Database $state $RSGDatabase $false
    if (-not $rdb) { return }
    if (-not $rdb.recovery) { Write-Refusal "Database '$(Get-DatabaseIdentity $rdb)' is not a recovery database; Restore-Mailbox restores from the database of a recovery storage group." 'NotRecoveryDatabase' $RSGDatabase; return }
    if (-not $rdb.mounted) { Write-Refusal "Recovery database '$(Get-DatabaseIdentity $rdb)' is not mounted." 'DatabaseNotMounted' $RSGDatabase; return }
    $liveDb = Get-DatabaseByName $state $target.database
    if (-not $liveDb.mounted) { Write-Refusal "The database '$(Get-DatabaseIdentity $liveDb)' of mailbox '$($target.displayName)' is not mounted." 'DatabaseNotMounted' $Identity; return }
    $from = if ($RSGMailbox) { $RSGMailbox } else { $target.guid }
    $source = @(Get-AllMailboxes $state | Where-Object { $_.database -eq $rdb.name -and $from -in @($_.guid, $_.displayName, $_.alias) }) | Select-Object -First 1
    if (-not $source) { Write-Refusal "Mailbox '$from' was not found in recovery database '$(Get-DatabaseIdentity $rdb)'." 'RecoveryMailboxNotFound' $from 'ObjectNotFound'; return }

    $copies = [Collections.Generic.List[object]]::new()
    foreach ($folder in @($source.folders | Where-Object { $_ })) {
        if ($IncludeFolders -and -not (Test-FolderMatch $folder.name $IncludeFolders)) { continue }
        if ($ExcludeFolders -and (Test-FolderMatch $folder.name $ExcludeFolders)) { continue }
        $into = if ($TargetFolder) { "$($TargetFolder.Trim('\'))\$($folder.name)" } else { $folder.name }
        foreach ($item in @($folder.items | Where-Object { $_ })) {
            $received = if ($item.received) { [DateTime]$item.received } else { $null }
            if ($StartDate -and $received -and $received -lt $StartDate) { continue }
            if ($EndDate -and $received -and $received -gt $EndDate) { continue }
            if ($SubjectKeywords -and -not (Test-AnyKeyword @($item.subject) $SubjectKeywords)) { continue }
            if ($ContentKeywords -and -not (Test-AnyKeyword @($item.body) $ContentKeywords)) { continue }
            if ($AttachmentFilenames -and -not (@($item.attachments) | Where-Object { $n = $_; $AttachmentFilenames | Where-Object { $n -like $_ -or $n -like "*$_*" } })) { continue }
            if ($AllContentKeywords -and -not (Test-AnyKeyword (@($item.subject, $item.body) + @($item.attachments)) $AllContentKeywords)) { continue }
            $copies.Add([pscustomobject]@{ Folder = $into; Item = $item })
        }
    }
    $result = [ordered]@{ Identity = $target.displayName; MailboxGuid = [guid]$target.guid; RSGDatabase = Get-DatabaseIdentity $rdb; TargetFolder = $TargetFolder; MovedItemCount = 0; SkippedItemCount = 0; Status = 'Validated' }
    if ($ValidateOnly) { $result.MovedItemCount = $copies.Count; return [pscustomobject]$result }

    $delay = if ($null -ne $state.restoreMillisecondsPerItem) { [int]$state.restoreMillisecondsPerItem } else { 100 }
    $activity = "Restoring mailbox '$($target.displayName)' from '$($rdb.name)'"
    for ($i = 0; $i -lt $copies.Count; $i++) {
        Write-Progress -Activity $activity -Status $copies[$i].Item.subject -PercentComplete ([int](100 * $i / $copies.Count))
        Start-Sleep -Milliseconds $delay
    }
    Update-State {
        param($s)
        $live = @(Get-AllMailboxes $s | Where-Object { $_.database -eq $target.database -and $_.guid -eq $target.guid }) | Select-Object -First 1
        if (-not $live) { Write-NotFound 'mailbox' $Identity; return }
        $live = Set-MailboxListed $s $live
        foreach ($c in $copies) {
            $folder = @($live.folders) | Where-Object { $_ -and $_.name -eq $c.Folder } | Select-Object -First 1
            if (-not $folder) { $folder = [ordered]@{ name = $c.Folder; items = @() }; $live.folders = @(@($live.folders) | Where-Object { $_ }) + @($folder) }
            if (@($folder.items) | Where-Object { $_ -and $_.subject -eq $c.Item.subject -and "$($_.received)" -eq "$($c.Item.received)" }) { $result.SkippedItemCount++; continue }
            $folder.items = @(@($folder.items) | Where-Object { $_ }) + @($c.Item)
            $result.MovedItemCount++
        }
    }
    Write-Progress -Activity $activity -Completed
    $result.Status = 'Completed'
    [pscustomobject]$result
}

# Active Directory's default password policy: 7 characters or more, of three of the four kinds.
function Test-NewUser($State, [string]$Name, [string]$UserPrincipalName, [string]$SamAccountName, [string]$OrganizationalUnit, [string]$Password) {
    if ($OrganizationalUnit -notin @($State.organizationalUnits)) { Write-NotFound 'organizational unit' $OrganizationalUnit; return $false }
    if ($State.users | Where-Object { $_.userPrincipalName -eq $UserPrincipalName }) { Write-Refusal "The user principal name '$UserPrincipalName' is already used." 'UserPrincipalNameExists' $UserPrincipalName 'ResourceExists'; return $false }
    if ($State.users | Where-Object { $_.organizationalUnit -eq $OrganizationalUnit -and $_.name -eq $Name }) { Write-Refusal "An object named '$Name' already exists in '$OrganizationalUnit'." 'NameExists' $Name 'ResourceExists'; return $false }
    if ($State.users | Where-Object { $_.samAccountName -eq $SamAccountName }) { Write-Refusal "The account name '$SamAccountName' is already used." 'SamAccountNameExists' $SamAccountName 'ResourceExists'; return $false }
    $kinds = @('[A-Z]', '[a-z]', '[0-9]', '[^A-Za-z0-9]' | Where-Object { $Password -cmatch $_ }).Count
    if ($Password.Length -lt 7 -or $kinds -lt 3) { Write-Refusal 'The password does not meet the length, complexity, or history requirement of the domain.' 'PasswordPolicy' $Name; return $false }
    $true
}

function New-UserEntry([string]$Name, [string]$UserPrincipalName, [string]$SamAccountName, [string]$OrganizationalUnit, [string]$Password, [string]$RecipientType) {
    [ordered]@{ name = $Name; userPrincipalName = $UserPrincipalName; samAccountName = $SamAccountName; organizationalUnit = $OrganizationalUnit
        firstName = $null; lastName = $null; initials = $null; displayName = $Name; password = $Password; recipientType = $RecipientType }
}

function Add-MailboxEntry($State, $User, $Db, [string]$Alias) {
    $mailbox = [ordered]@{ guid = [guid]::NewGuid().ToString(); user = $User.userPrincipalName; displayName = $User.displayName; alias = $Alias; database = $Db.name
        folders = @('Inbox', 'Sent Items', 'Deleted Items', 'Drafts', 'Calendar', 'Contacts' | ForEach-Object { [ordered]@{ name = $_; items = @() } }) }
    Add-Entry $State 'mailboxes' $mailbox
    $User.recipientType = 'UserMailbox'; $User.alias = $Alias
    [pscustomobject]@{ Name = $User.name; DisplayName = $User.displayName; Alias = $Alias; UserPrincipalName = $User.userPrincipalName
        Database = Get-DatabaseIdentity $Db; ExchangeGuid = [guid]$mailbox.guid; RecipientType = 'UserMailbox' }
}

function Resolve-MailboxTargetDatabase($State, [string]$Database) {
    $db = Resolve-Database $State $Database $false
    if ($db -and $db.recovery) { Write-Refusal "Mailboxes can't be created in recovery database '$($db.name)'." 'RecoveryDatabase' $Database; return }
    $db
}

function New-Mailbox {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)][string]$UserPrincipalName, [string]$OrganizationalUnit,
          [Parameter(Mandatory)][string]$Database, [Parameter(Mandatory)][securestring]$Password, [string]$Alias, [string]$DisplayName,
          [string]$LastName, [string]$FirstName, [string]$Initials, [bool]$ResetPasswordOnNextLogon, [string]$SamAccountName)
    Update-State {
        param($s)
        $db = Resolve-MailboxTargetDatabase $s $Database
        if (-not $db) { return }
        $ou = if ($OrganizationalUnit) { $OrganizationalUnit } else { "$((Resolve-Server $s $db.server).domain)/Users" }
        $alias = if ($Alias) { $Alias } else { $UserPrincipalName.Split('@')[0] }
        $sam = if ($SamAccountName) { $SamAccountName } else { $alias.Substring(0, [Math]::Min(20, $alias.Length)) }
        $plain = Get-PlainText $Password
        if (-not (Test-NewUser $s $Name $UserPrincipalName $sam $ou $plain)) { return }
        $user = New-UserEntry $Name $UserPrincipalName $sam $ou $plain 'UserMailbox'
        $user.firstName = $FirstName; $user.lastName = $LastName; $user.initials = $Initials
        if ($DisplayName) { $user.displayName = $DisplayName }
        $user.resetPasswordOnNextLogon = $ResetPasswordOnNextLogon
        Add-Entry $s 'users' $user
        Add-MailboxEntry $s $user $db $alias
    }
}

function Find-User($State, [string]$Identity) {
    $State.users | Where-Object { $_ -and $Identity -in @($_.name, $_.userPrincipalName, $_.samAccountName, "$($_.organizationalUnit)/$($_.name)", $_.alias) } | Select-Object -First 1
}

function Get-User {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity)
    $state = Get-State
    $users = if ($Identity) { Find-User $state $Identity } else { @($state.users | Where-Object { $_ }) }
    if (-not $users) { Write-NotFound 'user' $Identity; return }
    foreach ($u in @($users)) {
        [pscustomobject]@{ Name = $u.name; DisplayName = $u.displayName; FirstName = $u.firstName; LastName = $u.lastName
            UserPrincipalName = $u.userPrincipalName; SamAccountName = $u.samAccountName; OrganizationalUnit = $u.organizationalUnit
            Identity = "$($u.organizationalUnit)/$($u.name)"; RecipientType = $u.recipientType; RecipientTypeDetails = $u.recipientType }
    }
}

function New-MailUser {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)][string]$ExternalEmailAddress, [Parameter(Mandatory)][string]$UserPrincipalName,
          [string]$OrganizationalUnit, [Parameter(Mandatory)][securestring]$Password, [string]$Alias, [string]$DisplayName)
    Update-State {
        param($s)
        $address = $ExternalEmailAddress -replace '^smtp:', ''
        if ($address -notmatch '^[^@\s]+@[^@\s]+\.[^@\s]+$') { Write-Refusal "'$ExternalEmailAddress' is not a valid SMTP address." 'InvalidSmtpAddress' $ExternalEmailAddress 'InvalidArgument'; return }
        $ou = if ($OrganizationalUnit) { $OrganizationalUnit } else { @($s.organizationalUnits)[0] }
        $alias = if ($Alias) { $Alias } else { $UserPrincipalName.Split('@')[0] }
        $sam = $alias.Substring(0, [Math]::Min(20, $alias.Length))
        $plain = Get-PlainText $Password
        if (-not (Test-NewUser $s $Name $UserPrincipalName $sam $ou $plain)) { return }
        $user = New-UserEntry $Name $UserPrincipalName $sam $ou $plain 'MailUser'
        if ($DisplayName) { $user.displayName = $DisplayName }
        $user.alias = $alias; $user.externalEmailAddress = $address
        Add-Entry $s 'users' $user
        [pscustomobject]@{ Name = $Name; DisplayName = $user.displayName; Alias = $alias; UserPrincipalName = $UserPrincipalName; ExternalEmailAddress = "SMTP:$address"; RecipientType = 'MailUser' }
    }
}

function Disable-MailUser {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity)
    Update-State {
        param($s)
        $user = Find-User $s $Identity
        if (-not $user -or $user.recipientType -ne 'MailUser') { Write-NotFound 'mail user' $Identity; return }
        $user.recipientType = 'User'; $user.externalEmailAddress = $null; $user.alias = $null
    }
}

function Enable-Mailbox {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory, Position = 0)][string]$Identity, [Parameter(Mandatory)][string]$Database, [string]$Alias)
    Update-State {
        param($s)
        $user = Find-User $s $Identity
        if (-not $user) { Write-NotFound 'user' $Identity; return }
        if ($user.recipientType -ne 'User') { Write-Refusal "'$($user.name)' is a $($user.recipientType), not a user without e-mail; it can't be mailbox-enabled." 'RecipientTypeNotUser' $Identity; return }
        $db = Resolve-MailboxTargetDatabase $s $Database
        if (-not $db) { return }
        $alias = if ($Alias) { $Alias } else { $user.samAccountName }
        Add-MailboxEntry $s $user $db $alias
    }
}

function Get-ExchangeServer {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity)
    $state = Get-State
    $servers = if ($Identity) { Resolve-Server $state $Identity } else { @($state.servers | Where-Object { $_ }) }
    foreach ($srv in @($servers | Where-Object { $_ })) {
        [pscustomobject]@{ Name = $srv.name; Fqdn = $srv.fqdn; Domain = $srv.domain; AdminDisplayVersion = "Version $($srv.version)"
            Edition = $srv.edition; ServerRole = ($srv.roles -join ', '); IsExchange2007OrLater = $true; IsMailboxServer = 'Mailbox' -in @($srv.roles) }
    }
}
