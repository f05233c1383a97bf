# Stand-in for the iPod itself and for iTunes' Restore; not part of the program. Run as stubs/ipod ACTION [-Serial S] [-Size N]:
#   attach   plugs in a new blank iPod in disk mode (-Serial may be ''; -Size defaults to 4GB), as the lowest free disk number
#   restore  does to the iPod what iTunes' Restore does: MBR, a firmware partition without a letter and a FAT32 data
#            partition with a letter over the rest, holding iPod_Control\Device, \iTunes and \Music
#   unplug   takes the iPod away;  plug  brings it back with its data drive mounted again, as after its reboot
# Without -Serial, restore and unplug act on the last attached iPod and plug on the last unplugged one.
param([Parameter(Mandatory)][ValidateSet('attach', 'restore', 'unplug', 'plug')][string]$Action, [string]$Serial = ('000A2700' + (Get-Random -Maximum 0x7FFFFFFF).ToString('X8')), [long]$Size = 4GB)
Import-Module "$PSScriptRoot/Windows.psm1"
$state = Read-State
$ipods = @($state.Disks | Where-Object { !$_.System -and ($_.Attached -eq ($Action -ne 'plug')) -and (!$PSBoundParameters.ContainsKey('Serial') -or $_.SerialNumber -eq $Serial) })
$ipod = $ipods[-1]
if ($Action -ne 'attach' -and !$ipod) { throw "No iPod to $Action." }
switch ($Action) {
    'attach' {
        $number = 1; while ($state.Disks | Where-Object { $_.Attached -and $_.Number -eq $number }) { $number++ }
        $ipod = [pscustomobject]@{ Number = $number; FriendlyName = 'Apple iPod USB Device'; SerialNumber = $Serial; Size = $Size; PartitionStyle = 'RAW'; System = $false; Attached = $true
            PnpDeviceId = 'USBSTOR\DISK&VEN_APPLE&PROD_IPOD&REV_1.62\' + $(if ($Serial) { "$Serial&0" } else { "8&2F5A1C3&0&$number" }); Partitions = @() }
        $state.Disks = @($state.Disks | Where-Object Number -ne $number) + $ipod
        Reset-Image $ipod
    }
    'restore' {
        Reset-Image $ipod
        $ipod.PartitionStyle = 'MBR'; $ipod.Partitions = @()
        $firmware = [pscustomobject]@{ PartitionNumber = 1; Offset = 32256; Size = 80MB; DriveLetter = ''; FileSystem = '' }
        $data = [pscustomobject]@{ PartitionNumber = 2; Offset = 32256 + 80MB; Size = $ipod.Size - 32256 - 80MB; DriveLetter = (Get-FreeLetter $state); FileSystem = '' }
        $ipod.Partitions = @($firmware, $data)
        $pair = [pscustomobject]@{ Disk = $ipod; Partition = $data }
        if (Format-Fat32 $pair 0 'IPOD') { throw 'mkfs.fat failed.' }
        foreach ($folder in 'Device', 'iTunes', 'Music') { $null = New-Item -ItemType Directory -Force -Path (Join-Path (Get-VolumeFolder $pair) "iPod_Control/$folder") }
    }
    'unplug' { $ipod.Attached = $false; foreach ($p in $ipod.Partitions) { $p.DriveLetter = '' } }
    'plug' { $ipod.Attached = $true; foreach ($p in $ipod.Partitions) { if ($p.FileSystem) { $p.DriveLetter = Get-FreeLetter $state } } }
}
Save-State $state
"$Action`: disk $($ipod.Number), serial '$($ipod.SerialNumber)'" + ((@($ipod.Partitions) | Where-Object DriveLetter | ForEach-Object { ", $($_.FileSystem) drive $($_.DriveLetter):" }) -join '')
