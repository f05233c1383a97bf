# Stand-in for Windows and the attached iPods on Linux; not part of the program. stubs/powershell.exe imports it
# before each script and runs the script in the state folder ($env:IPOD_STUBS_STATE, else ipod-flash-stubs in the temp
# folder): state.json holds the simulated disks with their partitions, volumes and drive letters; '\\.\PhysicalDriveN'
# is the sparse image of iPod disk N; volumes/ holds each volume's files, reachable as X:\ paths while it has a letter.
# It stands in for the Storage cmdlets, Get-CimInstance and Get-StartApps, and, through Start-Process, for format.com
# (writing a real FAT32 file system with mkfs.fat) and bootsect.exe; for starting and closing iTunes (stubs/iTunes) and
# for Explorer's Eject. Other commands fall through to PowerShell's own.

function Read-State {
    if (Test-Path -LiteralPath state.json) { return Get-Content -LiteralPath state.json -Raw | ConvertFrom-Json }
    [pscustomobject]@{ Disks = @([pscustomobject]@{ Number = 0; FriendlyName = 'NVMe System Disk'; SerialNumber = 'SYSTEM-0'; Size = 256GB; PartitionStyle = 'GPT'; System = $true; Attached = $true
                PnpDeviceId = 'SCSI\DISK&VEN_NVME&PROD_SYSTEM_DISK\0'; Partitions = @([pscustomobject]@{ PartitionNumber = 1; Offset = 1MB; Size = 256GB - 1MB; DriveLetter = 'C'; FileSystem = 'NTFS' }) }) }
}
function Save-State($state) {
    $state | ConvertTo-Json -Depth 5 | Set-Content -LiteralPath state.json
    foreach ($letter in [char[]](67..90)) { [IO.File]::Delete("${letter}:\") }
    foreach ($pair in Select-Partition $state) { if ($pair.Partition.DriveLetter) { $null = [IO.Directory]::CreateSymbolicLink("$($pair.Partition.DriveLetter):\", (Get-VolumeFolder $pair)) } }
}
function Select-Disk($state, [int]$Number) {
    $disk = $state.Disks | Where-Object { $_.Attached -and $_.Number -eq $Number }
    if (!$disk) { Write-Error "No MSFT_Disk objects found with property 'Number' equal to '$Number'." }
    $disk
}
function Select-Partition($state, [int]$Disk = -1, [int]$Number = 0, [string]$Letter = '') {
    foreach ($d in @($state.Disks)) {
        if (!$d.Attached -or ($Disk -ge 0 -and $d.Number -ne $Disk)) { continue }
        foreach ($p in @($d.Partitions)) { if ((!$Number -or $p.PartitionNumber -eq $Number) -and (!$Letter -or $p.DriveLetter -eq $Letter)) { [pscustomobject]@{ Disk = $d; Partition = $p } } }
    }
}
function Get-FreeLetter($state) {
    $used = @(Select-Partition $state | ForEach-Object { $_.Partition.DriveLetter })
    [string]([char[]](68..90) | Where-Object { "$_" -notin $used } | Select-Object -First 1)
}
function Get-ImagePath($disk) { '\\.\PhysicalDrive' + $disk.Number }
function Reset-Image($disk) {
    Remove-Item -Recurse -Force -Path "volumes/$($disk.Number)-*"
    $image = [IO.File]::Create((Get-ImagePath $disk)); try { $image.SetLength($disk.Size) } finally { $image.Dispose() }
}
function Get-VolumeFolder($pair) { [IO.Directory]::CreateDirectory([IO.Path]::GetFullPath("volumes/$($pair.Disk.Number)-$($pair.Partition.PartitionNumber)")).FullName }
function Format-Fat32($pair, [int]$ClusterBytes, [string]$Label) {
    $options = @('-F', '32', '-S', '512', '--offset', ($pair.Partition.Offset / 512))
    if ($ClusterBytes) { $options += '-s', ($ClusterBytes / 512) }
    if ($Label) { $options += '-n', $Label }
    /sbin/mkfs.fat @options (Get-ImagePath $pair.Disk) ([Math]::Floor($pair.Partition.Size / 1KB)) 2>&1 | Out-Null
    if ($LASTEXITCODE) { return $LASTEXITCODE }
    $pair.Partition.FileSystem = 'FAT32'
    Remove-Item -Recurse -Force -LiteralPath (Get-VolumeFolder $pair)
    $null = Get-VolumeFolder $pair
    0
}

function Get-Disk {
    [CmdletBinding()] param([Parameter(Position = 0)][int]$Number = -1)
    $state = Read-State
    $disks = if ($Number -ge 0) { Select-Disk $state $Number } else { $state.Disks | Where-Object Attached }
    foreach ($d in $disks) {
        [pscustomobject]@{ Number = $d.Number; FriendlyName = $d.FriendlyName; SerialNumber = $d.SerialNumber; Size = [uint64]$d.Size; HealthStatus = 'Healthy'; PartitionStyle = $d.PartitionStyle
            IsBoot = $d.System; IsSystem = $d.System; IsOffline = $false; IsReadOnly = $false }
    }
}
function Get-Partition {
    [CmdletBinding()] param([int]$DiskNumber = -1, [int]$PartitionNumber, [string]$DriveLetter)
    $found = @(Select-Partition (Read-State) $DiskNumber $PartitionNumber $DriveLetter)
    if (!$found) { Write-Error 'No MSFT_Partition objects found.' }
    foreach ($pair in $found) {
        [pscustomobject]@{ DiskNumber = $pair.Disk.Number; PartitionNumber = $pair.Partition.PartitionNumber; Offset = [uint64]$pair.Partition.Offset; Size = [uint64]$pair.Partition.Size
            DriveLetter = if ($pair.Partition.DriveLetter) { [char]$pair.Partition.DriveLetter } else { [char]0 } }
    }
}
function Get-Volume {
    [CmdletBinding()] param([string]$DriveLetter)
    $found = @(Select-Partition (Read-State) -Letter $DriveLetter)
    if (!$found) { Write-Error "No MSFT_Volume objects found with property 'DriveLetter' equal to '$DriveLetter'." }
    foreach ($pair in $found) {
        [pscustomobject]@{ DriveLetter = if ($pair.Partition.DriveLetter) { [char]$pair.Partition.DriveLetter } else { $null }; FileSystem = $pair.Partition.FileSystem; HealthStatus = 'Healthy'; Size = [uint64]$pair.Partition.Size }
    }
}
function Remove-Partition {
    [CmdletBinding(SupportsShouldProcess)] param([int]$DiskNumber, [int]$PartitionNumber)
    $state = Read-State
    foreach ($pair in @(Select-Partition $state $DiskNumber $PartitionNumber)) {
        Remove-Item -Recurse -Force -LiteralPath (Get-VolumeFolder $pair)
        $pair.Disk.Partitions = @($pair.Disk.Partitions | Where-Object PartitionNumber -ne $PartitionNumber)
    }
    Save-State $state
}
function Clear-Disk {
    [CmdletBinding(SupportsShouldProcess)] param([int]$Number, [switch]$RemoveData, [switch]$RemoveOEM)
    $state = Read-State
    $disk = Select-Disk $state $Number
    $disk.Partitions = @(); $disk.PartitionStyle = 'RAW'
    Reset-Image $disk
    Save-State $state
}
function Initialize-Disk {
    [CmdletBinding()] param([int]$Number, [string]$PartitionStyle = 'GPT')
    $state = Read-State
    (Select-Disk $state $Number).PartitionStyle = $PartitionStyle
    Save-State $state
}
function New-Partition {
    [CmdletBinding()] param([int]$DiskNumber, [switch]$UseMaximumSize, [switch]$AssignDriveLetter)
    $state = Read-State
    $disk = Select-Disk $state $DiskNumber
    $offset = [Math]::Max(1MB, [int64](@($disk.Partitions) | ForEach-Object { $_.Offset + $_.Size } | Measure-Object -Maximum).Maximum)
    $partition = [pscustomobject]@{ PartitionNumber = @($disk.Partitions).Count + 1; Offset = $offset; Size = $disk.Size - $offset; DriveLetter = ''; FileSystem = '' }
    if ($AssignDriveLetter) { $partition.DriveLetter = Get-FreeLetter $state }
    $disk.Partitions = @($disk.Partitions) + $partition
    Save-State $state
    Get-Partition -DiskNumber $DiskNumber -PartitionNumber $partition.PartitionNumber
}
function Add-PartitionAccessPath {
    [CmdletBinding()] param([int]$DiskNumber, [int]$PartitionNumber, [switch]$AssignDriveLetter)
    $state = Read-State
    foreach ($pair in @(Select-Partition $state $DiskNumber $PartitionNumber)) { $pair.Partition.DriveLetter = Get-FreeLetter $state }
    Save-State $state
}
function Get-CimInstance {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$ClassName, [string]$Filter)
    $state = Read-State
    switch ($ClassName) {
        'Win32_DiskDrive' { foreach ($d in @($state.Disks | Where-Object Attached)) { [pscustomobject]@{ Index = $d.Number; Model = $d.FriendlyName; PNPDeviceID = $d.PnpDeviceId } } }
        'Win32_LogicalDisk' {
            foreach ($pair in Select-Partition $state) {
                $id = $pair.Partition.DriveLetter + ':'
                if ($pair.Partition.DriveLetter -and (!$Filter -or $Filter -eq "DeviceID='$id'")) { [pscustomobject]@{ DeviceID = $id; FileSystem = $pair.Partition.FileSystem } }
            }
        }
        default { Write-Error "Invalid class: $ClassName" }
    }
}
function Get-StartApps { [pscustomobject]@{ Name = 'iTunes'; AppID = 'AppleInc.iTunes!iTunes' } }

function Start-Process {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$FilePath, [Parameter(Position = 1)][string[]]$ArgumentList, [switch]$Wait, [switch]$PassThru, [string]$WindowStyle)
    if ($FilePath -match '\\System32\\(format\.com|bootsect\.exe)$') {
        $code = if ($Matches[1] -eq 'format.com') { Invoke-Format $ArgumentList } else { Invoke-Bootsect $ArgumentList }
        if ($PassThru) { [pscustomobject]@{ ExitCode = $code } }
    }
    elseif ($FilePath -eq 'explorer.exe' -and "$ArgumentList" -eq 'shell:AppsFolder\' + (Get-StartApps).AppID) {
        # iTunes from the Start menu: the stand-in process named iTunes, its parent left to reap it once it is closed
        sh -c "('$PSScriptRoot/iTunes' & wait) </dev/null >/dev/null 2>&1 &"
    }
    else { Microsoft.PowerShell.Management\Start-Process @PSBoundParameters }
}
# A running iTunes stand-in closes when asked, as iTunes does on Windows; .NET on Linux cannot close a main window.
function Get-Process {
    [CmdletBinding()] param([Parameter(Position = 0)][string[]]$Name)
    Microsoft.PowerShell.Management\Get-Process @PSBoundParameters | ForEach-Object {
        if ($_.ProcessName -eq 'iTunes') { $_ | Add-Member ScriptMethod CloseMainWindow { $this.Kill(); $true } -Force -PassThru } else { $_ }
    }
}
# Explorer (Shell.Application): Namespace(17) is This PC; its item of a mounted drive offers Eject.
function New-Object {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$TypeName, [Parameter(Position = 1)][object[]]$ArgumentList, [string]$ComObject)
    if ($ComObject -ne 'Shell.Application') { return Microsoft.PowerShell.Utility\New-Object @PSBoundParameters }
    $thisPC = [pscustomobject]@{} | Add-Member ScriptMethod ParseName { param($name) Get-DriveItem $name } -PassThru
    [pscustomobject]@{ ThisPC = $thisPC } | Add-Member ScriptMethod Namespace { param($folder) if ($folder -eq 17) { $this.ThisPC } } -PassThru
}
function Get-DriveItem([string]$name) {
    if ($name -notmatch '^([A-Za-z]):$' -or !(Select-Partition (Read-State) -Letter $Matches[1])) { return }
    [pscustomobject]@{ Name = $name } | Add-Member ScriptMethod Verbs {
        foreach ($verb in '&Open', '&Eject') { [pscustomobject]@{ Name = $verb; Drive = $this.Name[0] } | Add-Member ScriptMethod DoIt { if ($this.Name -eq '&Eject') { Dismount-Drive $this.Drive } } -PassThru }
    } -PassThru
}
# Eject dismounts the volume (its letter goes, the disk stays attached), unless a program has a file open on it.
function Dismount-Drive([string]$letter) {
    $state = Read-State
    $pair = @(Select-Partition $state -Letter $letter)[0]
    $folder = (Get-VolumeFolder $pair) + '/'
    if (Get-ChildItem /proc/[0-9]*/fd/* -ErrorAction Ignore | Where-Object { "$($_.LinkTarget)".StartsWith($folder) }) { return }
    $pair.Partition.DriveLetter = ''
    Save-State $state
}
# format.com X: /FS:FAT32 /Q /A:size /V:label /X /Y
function Invoke-Format([string[]]$arguments) {
    $state = Read-State
    $pair = if ($arguments[0] -match '^([A-Za-z]):$') { @(Select-Partition $state -Letter $Matches[1])[0] }
    if (!$pair) { return 4 }
    $cluster = if ("$arguments" -match '/A:(\d+)(K?)') { [int]$Matches[1] * $(if ($Matches[2]) { 1KB } else { 1 }) }
    $code = Format-Fat32 $pair $cluster $(if ("$arguments" -match '/V:(\S+)') { $Matches[1] })
    if (!$code) { Save-State $state }
    $code
}
# bootsect.exe /nt60 X: /mbr /force: new boot code in the first sector of the disk holding X:, partition table kept.
function Invoke-Bootsect([string[]]$arguments) {
    $letter = @($arguments | Where-Object { $_ -match '^[A-Za-z]:$' })[0]
    $pair = if ($letter) { @(Select-Partition (Read-State) -Letter $letter[0])[0] }
    if (!$pair -or ![IO.File]::Exists((Get-ImagePath $pair.Disk))) { return 1 }
    if ($arguments -contains '/mbr') {
        $code = [byte[]](0xEB, 0xFE) + [Text.Encoding]::ASCII.GetBytes('NT60 boot code of the bootsect.exe stand-in')
        $image = [IO.File]::OpenWrite((Get-ImagePath $pair.Disk)); try { $image.Write($code, 0, $code.Length) } finally { $image.Dispose() }
    }
    0
}

foreach ($pair in Select-Partition (Read-State)) {
    if ($pair.Partition.DriveLetter) { $null = New-PSDrive -Name $pair.Partition.DriveLetter -PSProvider FileSystem -Root (Get-VolumeFolder $pair) -Scope Global }
}
