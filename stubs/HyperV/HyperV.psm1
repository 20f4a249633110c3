# Stand-in for a Windows Hyper-V host: the Hyper-V, Storage and iSCSI-initiator PowerShell cmdlets the code runs,
# and the WMI classes it reads (root\virtualization\v2 Msvm_*, root\cimv2 Win32_*), all over one host state folder
# (env HYPERV_STANDIN_STATE, default <temp>/hyperv-standin). Written from the code's call sites; it is loaded into
# every pwsh the System.Management(.Automation) stand-ins open.
#
# Host state: <state>/host.json (host, VMs with drives, NICs and checkpoints, switches, disks and partitions, iSCSI
# portals/targets/sessions, services, shares). Real files: VM configurations (<vm>/Virtual Machines/<id>.vmcx, the
# VM record as JSON, read back by Import-VM), virtual disks, partition folders under <state>/volumes.
#
# Virtual disk file format (plain): one header line
#   HVSTANDIN-VHD {"Format":"VHDX","Type":"Dynamic","Size":..,"DiskIdentifier":"..","ParentPath":..,"ParentIdentifier":..,"Partitions":[{"PartitionNumber":1,"Size":..}]}\n
# followed by the disk content: a zip archive whose entries "p<N>/<file>" are the files of partition N (empty when
# nothing was written). A differencing disk holds only the entries written through it; reading overlays the chain.

Set-StrictMode -Off
$ErrorActionPreference = 'Continue'

$script:VhdMagic = 'HVSTANDIN-VHD '
$script:StateDepth = 0

function Get-StandInRoot {
    $root = $env:HYPERV_STANDIN_STATE
    if ([string]::IsNullOrEmpty($root)) { $root = Join-Path ([IO.Path]::GetTempPath()) 'hyperv-standin' }
    if (-not (Test-Path -LiteralPath $root)) { New-Item -ItemType Directory -Path $root -Force | Out-Null }
    return $root
}

function New-StandInMac { '00155D' + ((1..3 | ForEach-Object { '{0:X2}' -f (Get-Random -Maximum 256) }) -join '') }

function New-StandInState {
    $root = Get-StandInRoot
    $c = Join-Path (Join-Path $root 'volumes') 'C'
    New-Item -ItemType Directory -Path $c -Force | Out-Null
    $vmPath = Join-Path $root 'Hyper-V'
    New-Item -ItemType Directory -Path (Join-Path $vmPath 'Virtual Hard Disks') -Force | Out-Null
    [ordered]@{
        Host      = [ordered]@{
            ComputerName = [Environment]::MachineName; Domain = 'WORKGROUP'; Uuid = [guid]::NewGuid().ToString().ToUpper()
            OSCaption = 'Microsoft Windows Server 2019 Standard'; OSVersion = '10.0.17763'
            VirtualMachinePath = $vmPath; VirtualHardDiskPath = (Join-Path $vmPath 'Virtual Hard Disks')
            Features = @('Hyper-V'); InitiatorName = 'iqn.1991-05.com.microsoft:' + [Environment]::MachineName.ToLower()
        }
        Vms       = @()
        Switches  = @()
        Disks     = @([ordered]@{
                Number = 0; Guid = '{' + [guid]::NewGuid() + '}'; Location = 'Integrated : Adapter 0 : Port 0 : Target 0 : LUN 0'
                BusType = 'SATA'; FriendlyName = 'Stand-in Host Disk'; Model = 'Stand-in Host Disk'; IsOffline = $false; IsReadOnly = $false
                IsSystem = $true; VhdPath = $null; SessionIdentifier = $null
                Partitions = @(
                    [ordered]@{ PartitionNumber = 1; DriveLetter = $null; Root = $null; AccessPaths = @(); Size = 104857600; Type = 'IFS' },
                    [ordered]@{ PartitionNumber = 2; DriveLetter = 'C'; Root = $c; AccessPaths = @('C:\'); Size = 0; Type = 'IFS'; VolumeName = 'System' })
            })
        Iscsi     = [ordered]@{ Portals = @(); Targets = @(); Sessions = @() }
        Services  = [ordered]@{ vmms = 'Running'; MSiSCSI = 'Running'; winmgmt = 'Running'; WinRM = 'Running'; LanmanServer = 'Running' }
        Shares    = @()
    }
}

# Runs $Script with the host state (a hashtable) under a lock on the state folder; the state is saved afterwards when
# -Write is given. Returns what the script block returns.
function Use-StandInState([scriptblock]$Script, [switch]$Write) {
    # A call made while the state is already held (a cmdlet run by another one) works on the same state object.
    if ($script:StateDepth -gt 0) {
        if ($Write) { $script:StateDirty = $true }
        return & $Script $script:HeldState
    }
    $root = Get-StandInRoot
    $file = Join-Path $root 'host.json'
    $lock = $null
    $deadline = [DateTime]::UtcNow.AddSeconds(30)
    while ($null -eq $lock) {
        try { $lock = [IO.File]::Open((Join-Path $root '.lock'), 'OpenOrCreate', 'ReadWrite', 'None') }
        catch { if ([DateTime]::UtcNow -gt $deadline) { throw }; Start-Sleep -Milliseconds 20 }
    }
    try {
        if (Test-Path -LiteralPath $file) { $state = Get-Content -LiteralPath $file -Raw | ConvertFrom-Json -AsHashtable }
        else { $state = New-StandInState; $Write = $true }
        $script:StateDepth = 1; $script:HeldState = $state; $script:StateDirty = $false
        $result = & $Script $state
        if ($Write -or $script:StateDirty) {
            $tmp = $file + '.tmp'
            $state | ConvertTo-Json -Depth 30 | Set-Content -LiteralPath $tmp -Encoding utf8
            Move-Item -LiteralPath $tmp -Destination $file -Force
        }
        return $result
    }
    finally { $script:StateDepth = 0; $script:HeldState = $null; $lock.Dispose() }
}

function Get-StandInState { Use-StandInState { param($s) , $s } }

#region virtual disk files

function Read-StandInVhdHeader([string]$Path) {
    if (-not (Test-Path -LiteralPath $Path -PathType Leaf)) { throw "The system cannot find the file specified: '$Path'." }
    $fs = [IO.File]::OpenRead($Path)
    try {
        $bytes = New-Object System.Collections.Generic.List[byte]
        while ($bytes.Count -lt 65536) { $b = $fs.ReadByte(); if ($b -lt 0 -or $b -eq 10) { break }; $bytes.Add([byte]$b) }
        $line = [Text.Encoding]::UTF8.GetString($bytes.ToArray())
        if (-not $line.StartsWith($script:VhdMagic)) { throw "The file '$Path' is not a virtual hard disk file." }
        $h = $line.Substring($script:VhdMagic.Length) | ConvertFrom-Json -AsHashtable
        $h.DataOffset = $bytes.Count + 1
        return $h
    }
    finally { $fs.Dispose() }
}

function Read-StandInVhdData([string]$Path) {
    $h = Read-StandInVhdHeader $Path
    $all = [IO.File]::ReadAllBytes($Path)
    $n = $all.Length - $h.DataOffset
    if ($n -le 0) { return , ([byte[]]@()) }
    return , ([byte[]]$all[$h.DataOffset..($all.Length - 1)])
}

function Write-StandInVhd([string]$Path, $Header, [byte[]]$Data) {
    $h = [ordered]@{}
    foreach ($k in 'Format', 'Type', 'Size', 'DiskIdentifier', 'ParentPath', 'ParentIdentifier', 'LogicalSectorSize', 'PhysicalSectorSize', 'BlockSize', 'Partitions') { $h[$k] = $Header[$k] }
    if ($null -eq $h.Partitions) { $h.Partitions = @() }
    $line = [Text.Encoding]::UTF8.GetBytes($script:VhdMagic + ($h | ConvertTo-Json -Depth 10 -Compress) + "`n")
    $dir = Split-Path -Parent $Path
    if ($dir -and -not (Test-Path -LiteralPath $dir)) { New-Item -ItemType Directory -Path $dir -Force | Out-Null }
    $fs = [IO.File]::Create($Path)
    try { $fs.Write($line, 0, $line.Length); if ($Data) { $fs.Write($Data, 0, $Data.Length) } } finally { $fs.Dispose() }
}

# Files of a disk's content as a hashtable "p<N>/<name>" -> bytes (one disk, without its parents).
function Read-StandInZip([byte[]]$Data) {
    $map = [ordered]@{}
    if (-not $Data -or $Data.Length -eq 0) { return $map }
    $ms = New-Object IO.MemoryStream (, $Data)
    $zip = New-Object IO.Compression.ZipArchive ($ms, [IO.Compression.ZipArchiveMode]::Read)
    try {
        foreach ($e in $zip.Entries) {
            if ($e.FullName.EndsWith('/')) { continue }
            $s = $e.Open(); $m = New-Object IO.MemoryStream; $s.CopyTo($m); $s.Dispose()
            $map[$e.FullName] = $m.ToArray()
        }
    }
    finally { $zip.Dispose() }
    return $map
}

function ConvertTo-StandInZip($Map) {
    if ($Map.Count -eq 0) { return , ([byte[]]@()) }
    $ms = New-Object IO.MemoryStream
    $zip = New-Object IO.Compression.ZipArchive ($ms, [IO.Compression.ZipArchiveMode]::Create, $true)
    foreach ($k in $Map.Keys) { $s = $zip.CreateEntry($k).Open(); $s.Write($Map[$k], 0, $Map[$k].Length); $s.Dispose() }
    $zip.Dispose()
    return , $ms.ToArray()
}

# The chain from $Path up to its base: list of @{Path; Header}.
function Get-StandInVhdChain([string]$Path) {
    $chain = @()
    $p = $Path
    while ($p) {
        if ($chain.Count -gt 64) { throw "The chain of virtual hard disks is too long: '$Path'." }
        if (-not (Test-Path -LiteralPath $p -PathType Leaf)) { throw "The chain of virtual hard disks is broken. The system cannot locate the parent virtual hard disk for the differencing disk: '$p'." }
        $h = Read-StandInVhdHeader $p
        $chain += , @{ Path = $p; Header = $h }
        $p = if ($h.Type -eq 'Differencing') { $h.ParentPath } else { $null }
    }
    return , $chain
}

# Content seen through a disk: the entries of the whole chain, children over parents.
function Read-StandInVhdContent([string]$Path) {
    $chain = Get-StandInVhdChain $Path
    $map = [ordered]@{}
    for ($i = $chain.Count - 1; $i -ge 0; $i--) {
        $part = Read-StandInZip (Read-StandInVhdData $chain[$i].Path)
        foreach ($k in $part.Keys) { $map[$k] = $part[$k] }
    }
    return $map
}

function Get-StandInVhdFormat([string]$Path) { if ($Path -match '\.(vhd|avhd)$') { 'VHD' } else { 'VHDX' } }

function New-VHD {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string[]]$Path, [Parameter(Position = 1)][uint64]$SizeBytes, [switch]$Dynamic, [switch]$Fixed,
        [switch]$Differencing, [string]$ParentPath, [uint32]$BlockSizeBytes, [uint32]$LogicalSectorSizeBytes = 512, [uint32]$PhysicalSectorSizeBytes = 4096)
    foreach ($p in $Path) {
        if (Test-Path -LiteralPath $p) { Write-Error "The file '$p' already exists."; continue }
        $h = @{ Format = (Get-StandInVhdFormat $p); Type = 'Dynamic'; Size = $SizeBytes; DiskIdentifier = [guid]::NewGuid().ToString().ToUpper()
            LogicalSectorSize = $LogicalSectorSizeBytes; PhysicalSectorSize = $PhysicalSectorSizeBytes; BlockSize = 33554432; Partitions = @()
        }
        if ($Fixed) { $h.Type = 'Fixed'; $h.BlockSize = 0 }
        if ($ParentPath -or $Differencing) {
            if (-not $ParentPath) { Write-Error 'A differencing disk needs -ParentPath.'; continue }
            try { $ph = Read-StandInVhdHeader $ParentPath } catch { Write-Error $_.Exception.Message; continue }
            $h.Type = 'Differencing'; $h.ParentPath = $ParentPath; $h.ParentIdentifier = $ph.DiskIdentifier; $h.Size = $ph.Size; $h.Partitions = $ph.Partitions
        }
        elseif (-not $SizeBytes) { Write-Error 'New-VHD needs -SizeBytes.'; continue }
        Write-StandInVhd $p $h $null
        Get-VHD -Path $p
    }
}

function Get-VHD {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipelineByPropertyName)][Alias('FullName')][string[]]$Path, [uint32]$DiskNumber)
    process {
        if ($PSBoundParameters.ContainsKey('DiskNumber')) {
            $d = (Get-StandInState).Disks | Where-Object { $_.Number -eq $DiskNumber -and $_.VhdPath } | Select-Object -First 1
            if (-not $d) { Write-Error "No virtual hard disk is attached as disk $DiskNumber."; return }
            $Path = @($d.VhdPath)
        }
        $s = Get-StandInState
        foreach ($p in $Path) {
            try { $h = Read-StandInVhdHeader $p } catch { Write-Error $_.Exception.Message; continue }
            $disk = $s.Disks | Where-Object { $_.VhdPath -eq $p } | Select-Object -First 1
            $attachedVm = $s.Vms | Where-Object { $_.State -ne 'Off' -and ($_.HardDrives | Where-Object { $_.Path -eq $p }) }
            [pscustomobject]@{
                PSTypeName = 'Microsoft.Vhd.PowerShell.VirtualHardDisk'
                ComputerName = $s.Host.ComputerName; Path = $p; VhdFormat = $h.Format; VhdType = $h.Type
                FileSize = (Get-Item -LiteralPath $p).Length; Size = [uint64]$h.Size; MinimumSize = $null
                LogicalSectorSize = $h.LogicalSectorSize; PhysicalSectorSize = $h.PhysicalSectorSize; BlockSize = $h.BlockSize
                ParentPath = $(if ($h.Type -eq 'Differencing') { $h.ParentPath } else { $null }); DiskIdentifier = $h.DiskIdentifier
                FragmentationPercentage = 0; Alignment = 1; Attached = [bool]($disk -or $attachedVm)
                DiskNumber = $(if ($disk) { $disk.Number } else { $null }); IsPMEMCompatible = $false; AddressAbstractionType = 'None'; Number = $null
            }
        }
    }
}

function Set-VHD {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0, ValueFromPipelineByPropertyName)][string]$Path, [Parameter(Position = 1)][string]$ParentPath,
        [switch]$IgnoreIdMismatch, [uint32]$PhysicalSectorSizeBytes, [switch]$ResetDiskIdentifier, [switch]$Force, [switch]$Passthru)
    process {
        try {
            $h = Read-StandInVhdHeader $Path
            if ($ParentPath) {
                if ($h.Type -ne 'Differencing') { throw "The virtual hard disk '$Path' is not a differencing disk." }
                $ph = Read-StandInVhdHeader $ParentPath
                if ($h.ParentIdentifier -and $ph.DiskIdentifier -ne $h.ParentIdentifier -and -not $IgnoreIdMismatch) {
                    throw "Failed to set new parent for the virtual disk. The identifier of the parent virtual hard disk '$ParentPath' does not match the one recorded in '$Path'."
                }
                $h.ParentPath = $ParentPath; $h.ParentIdentifier = $ph.DiskIdentifier
            }
            if ($PhysicalSectorSizeBytes) { $h.PhysicalSectorSize = $PhysicalSectorSizeBytes }
            if ($ResetDiskIdentifier) { $h.DiskIdentifier = [guid]::NewGuid().ToString().ToUpper() }
            Write-StandInVhd $Path $h (Read-StandInVhdData $Path)
            if ($Passthru) { Get-VHD -Path $Path }
        }
        catch { Write-Error $_.Exception.Message }
    }
}

function Merge-VHD {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0, ValueFromPipelineByPropertyName)][string[]]$Path, [Parameter(Position = 1)][string]$DestinationPath, [switch]$Force, [switch]$Passthru)
    process {
        foreach ($p in $Path) {
            try {
                $chain = Get-StandInVhdChain $p
                if ($chain.Count -lt 2) { throw "The virtual hard disk '$p' is not a differencing disk." }
                $dest = if ($DestinationPath) { $DestinationPath } else { $chain[1].Path }
                $idx = -1
                for ($i = 1; $i -lt $chain.Count; $i++) { if ($chain[$i].Path -eq $dest) { $idx = $i; break } }
                if ($idx -lt 0) { throw "The destination '$dest' is not an ancestor of the virtual hard disk '$p'." }
                $map = Read-StandInZip (Read-StandInVhdData $dest)
                for ($i = $idx - 1; $i -ge 0; $i--) {
                    $part = Read-StandInZip (Read-StandInVhdData $chain[$i].Path)
                    foreach ($k in $part.Keys) { $map[$k] = $part[$k] }
                    Write-Progress -Activity "Merging $p" -PercentComplete ([int](100 * ($idx - $i) / $idx))
                }
                $dh = $chain[$idx].Header
                Write-StandInVhd $dest $dh (ConvertTo-StandInZip $map)
                for ($i = 0; $i -lt $idx; $i++) { Remove-Item -LiteralPath $chain[$i].Path -Force }
                if ($Passthru) { Get-VHD -Path $dest }
            }
            catch { Write-Error $_.Exception.Message }
        }
    }
}

function Convert-VHD {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0, ValueFromPipelineByPropertyName)][string]$Path, [Parameter(Mandatory, Position = 1)][string]$DestinationPath,
        [ValidateSet('Dynamic', 'Fixed', 'Differencing')][string]$VHDType, [string]$ParentPath, [switch]$DeleteSource, [switch]$Passthru)
    process {
        try {
            if (Test-Path -LiteralPath $DestinationPath) { throw "The file '$DestinationPath' already exists." }
            $src = Read-StandInVhdHeader $Path
            $map = Read-StandInVhdContent $Path
            $type = if ($VHDType) { $VHDType } elseif ($src.Type -eq 'Differencing') { 'Dynamic' } else { $src.Type }
            $h = @{ Format = (Get-StandInVhdFormat $DestinationPath); Type = $type; Size = $src.Size; DiskIdentifier = [guid]::NewGuid().ToString().ToUpper()
                LogicalSectorSize = $src.LogicalSectorSize; PhysicalSectorSize = $src.PhysicalSectorSize; BlockSize = $src.BlockSize; Partitions = $src.Partitions
            }
            if ($type -eq 'Differencing') {
                if (-not $ParentPath) { throw 'Converting to a differencing disk needs -ParentPath.' }
                $h.ParentPath = $ParentPath; $h.ParentIdentifier = (Read-StandInVhdHeader $ParentPath).DiskIdentifier
                # Only what differs from the new parent is kept in the child.
                $pm = Read-StandInVhdContent $ParentPath
                $diff = [ordered]@{}
                foreach ($k in $map.Keys) { if (-not $pm.Contains($k) -or [Convert]::ToBase64String($pm[$k]) -ne [Convert]::ToBase64String($map[$k])) { $diff[$k] = $map[$k] } }
                $map = $diff
            }
            for ($i = 0; $i -le 100; $i += 25) { Write-Progress -Activity "Converting $Path" -PercentComplete $i }
            Write-StandInVhd $DestinationPath $h (ConvertTo-StandInZip $map)
            if ($DeleteSource) { Remove-Item -LiteralPath $Path -Force }
            if ($Passthru) { Get-VHD -Path $DestinationPath }
        }
        catch { Write-Error $_.Exception.Message }
    }
}

function Get-StandInPartitionRoot($Disk, $PartitionNumber) {
    Join-Path (Join-Path (Get-StandInRoot) 'volumes') ("disk{0}-p{1}" -f ($Disk.Guid -replace '[{}]', ''), $PartitionNumber)
}

function Mount-VHD {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0, ValueFromPipelineByPropertyName)][string[]]$Path, [switch]$NoDriveLetter, [switch]$ReadOnly, [switch]$Passthru)
    process {
        foreach ($p in $Path) {
            try {
                $h = Read-StandInVhdHeader $p
                $map = Read-StandInVhdContent $p
                $disk = Use-StandInState -Write {
                    param($s)
                    if ($s.Disks | Where-Object { $_.VhdPath -eq $p }) { throw "The virtual hard disk '$p' is already mounted." }
                    $num = (@($s.Disks | ForEach-Object { $_.Number }) + -1 | Measure-Object -Maximum).Maximum + 1
                    $d = [ordered]@{ Number = $num; Guid = '{' + $h.DiskIdentifier + '}'; Location = $p; BusType = 'File Backed Virtual Disk'
                        FriendlyName = 'Msft Virtual Disk'; Model = 'Microsoft Virtual Disk'; IsOffline = $false; IsReadOnly = [bool]$ReadOnly
                        IsSystem = $false; VhdPath = $p; SessionIdentifier = $null; Size = $h.Size; Partitions = @()
                    }
                    $used = @($s.Disks | ForEach-Object { $_.Partitions } | Where-Object { $_.DriveLetter } | ForEach-Object { $_.DriveLetter })
                    foreach ($pt in $h.Partitions) {
                        $root = Get-StandInPartitionRoot $d $pt.PartitionNumber
                        if (Test-Path -LiteralPath $root) { Remove-Item -LiteralPath $root -Recurse -Force }
                        New-Item -ItemType Directory -Path $root -Force | Out-Null
                        $prefix = 'p' + $pt.PartitionNumber + '/'
                        foreach ($k in $map.Keys) {
                            if (-not $k.StartsWith($prefix)) { continue }
                            $f = Join-Path $root $k.Substring($prefix.Length)
                            New-Item -ItemType Directory -Path (Split-Path -Parent $f) -Force | Out-Null
                            [IO.File]::WriteAllBytes($f, $map[$k])
                        }
                        $letter = $null
                        if (-not $NoDriveLetter) { $letter = [string]([char[]](68..90) | Where-Object { $used -notcontains [string]$_ } | Select-Object -First 1); $used += $letter }
                        $d.Partitions += , [ordered]@{ PartitionNumber = $pt.PartitionNumber; DriveLetter = $letter; Root = $root; Size = $pt.Size; Type = 'Basic'
                            AccessPaths = @(@($letter) | Where-Object { $_ } | ForEach-Object { $_ + ':\' })
                        }
                    }
                    $s.Disks += , $d
                    $d
                }
                if ($Passthru) { Get-VHD -Path $p }
            }
            catch { Write-Error $_.Exception.Message }
        }
    }
}

function Dismount-VHD {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipelineByPropertyName)][string[]]$Path, [uint32]$DiskNumber, [switch]$Passthru)
    process {
        $st = Get-StandInState
        $disks = if ($PSBoundParameters.ContainsKey('DiskNumber')) { @($st.Disks | Where-Object { $_.Number -eq $DiskNumber -and $_.VhdPath }) } else { @($st.Disks | Where-Object { $Path -contains $_.VhdPath }) }
        if ($disks.Count -eq 0) { Write-Error "The virtual hard disk '$Path$DiskNumber' is not mounted."; return }
        foreach ($d in $disks) {
            if (-not $d.IsReadOnly) {
                # What the mounted volumes hold now goes into the top disk of the chain.
                $h = Read-StandInVhdHeader $d.VhdPath
                $below = if ($h.Type -eq 'Differencing') { Read-StandInVhdContent $h.ParentPath } else { @{} }
                $own = [ordered]@{}
                foreach ($pt in $d.Partitions) {
                    if (-not $pt.Root -or -not (Test-Path -LiteralPath $pt.Root)) { continue }
                    $base = (Resolve-Path -LiteralPath $pt.Root).ProviderPath.TrimEnd('/') + '/'
                    foreach ($f in Get-ChildItem -LiteralPath $pt.Root -Recurse -File -Force) {
                        $k = 'p' + $pt.PartitionNumber + '/' + $f.FullName.Substring($base.Length)
                        $bytes = [IO.File]::ReadAllBytes($f.FullName)
                        if (-not $below.Contains($k) -or [Convert]::ToBase64String($below[$k]) -ne [Convert]::ToBase64String($bytes)) { $own[$k] = $bytes }
                    }
                }
                Write-StandInVhd $d.VhdPath $h (ConvertTo-StandInZip $own)
            }
            Remove-StandInDisk $d.Number
            if ($Passthru) { Get-VHD -Path $d.VhdPath }
        }
    }
}

function Remove-StandInDisk([int]$Number) {
    Use-StandInState -Write {
        param($s)
        $d = $s.Disks | Where-Object { $_.Number -eq $Number }
        foreach ($pt in $d.Partitions) {
            foreach ($ap in @($pt.AccessPaths | Where-Object { $_ })) { $dir = $ap.TrimEnd('\', '/'); if ((Get-Item -LiteralPath $dir -Force -ErrorAction SilentlyContinue).LinkType) { Remove-Item -LiteralPath $dir -Force; New-Item -ItemType Directory -Path $dir | Out-Null } }
            if ($pt.Root -and (Test-Path -LiteralPath $pt.Root)) { Remove-Item -LiteralPath $pt.Root -Recurse -Force }
        }
        $s.Disks = @($s.Disks | Where-Object { $_.Number -ne $Number })
    } | Out-Null
}

#endregion

#region VMs

function Save-StandInVmConfig($Vm) {
    $dir = Join-Path $Vm.ConfigurationLocation 'Virtual Machines'
    New-Item -ItemType Directory -Path $dir -Force | Out-Null
    $Vm | ConvertTo-Json -Depth 20 | Set-Content -LiteralPath (Join-Path $dir ($Vm.Id.ToUpper() + '.vmcx')) -Encoding utf8
}

function ConvertTo-StandInDrive($Vm, $Drive, $Snapshot) {
    $o = [ordered]@{
        PSTypeName = 'Microsoft.HyperV.PowerShell.HardDiskDrive'
        VMId = [guid]$Vm.Id; VMName = $Vm.Name; ComputerName = [Environment]::MachineName
        Name = 'Hard Drive on {0} controller number {1} at location {2}' -f $Drive.ControllerType, $Drive.ControllerNumber, $Drive.ControllerLocation
        Id = 'Microsoft:{0}\{1}' -f $Vm.Id.ToUpper(), $Drive.ControllerType + $Drive.ControllerNumber + ':' + $Drive.ControllerLocation
        ControllerType = $Drive.ControllerType; ControllerNumber = [int]$Drive.ControllerNumber; ControllerLocation = [int]$Drive.ControllerLocation
        DiskNumber = $null; Path = $Drive.Path; IsDeleted = $false; SupportPersistentReservations = $false
        VMCheckpointId = $null; VMCheckpointName = $null; VMSnapshotId = [guid]::Empty; VMSnapshotName = $null
    }
    if ($Snapshot) { $o.VMCheckpointId = $Snapshot.Id; $o.VMCheckpointName = $Snapshot.Name; $o.VMSnapshotId = [guid]$Snapshot.Id; $o.VMSnapshotName = $Snapshot.Name }
    [pscustomobject]$o
}

function ConvertTo-StandInVm($Vm, $State) {
    $parent = if ($Vm.ParentSnapshotId) { $Vm.Snapshots | Where-Object { $_.Id -eq $Vm.ParentSnapshotId } } else { $null }
    [pscustomobject]@{
        PSTypeName = 'Microsoft.HyperV.PowerShell.VirtualMachine'
        Name = $Vm.Name; VMName = $Vm.Name; Id = [guid]$Vm.Id; VMId = [guid]$Vm.Id; ComputerName = $State.Host.ComputerName
        State = $Vm.State; Status = 'Operating normally'; PrimaryStatusDescription = 'OK'; Generation = [int]$Vm.Generation; Version = $Vm.Version
        ProcessorCount = [long]$Vm.ProcessorCount; MemoryStartup = [long]$Vm.MemoryStartup; MemoryMinimum = [long]$Vm.MemoryMinimum; MemoryMaximum = [long]$Vm.MemoryMaximum
        MemoryAssigned = $(if ($Vm.State -eq 'Off') { [long]0 } else { [long]$Vm.MemoryStartup }); DynamicMemoryEnabled = [bool]$Vm.DynamicMemoryEnabled
        Path = $Vm.Path; ConfigurationLocation = $Vm.ConfigurationLocation; SnapshotFileLocation = $Vm.SnapshotFileLocation; CheckpointFileLocation = $Vm.SnapshotFileLocation
        SmartPagingFilePath = $Vm.ConfigurationLocation; CreationTime = [datetime]$Vm.CreationTime; CPUUsage = 0; IsClustered = $false; IsDeleted = $false
        ResourceMeteringEnabled = $false; Notes = $Vm.Notes; AutomaticCheckpointsEnabled = [bool]$Vm.AutomaticCheckpointsEnabled; CheckpointType = $Vm.CheckpointType
        ParentCheckpointId = $Vm.ParentSnapshotId; ParentCheckpointName = $parent.Name; ParentSnapshotId = $Vm.ParentSnapshotId; ParentSnapshotName = $parent.Name
        Uptime = [timespan]::Zero; ReplicationState = 'Disabled'
        HardDrives = @($Vm.HardDrives | ForEach-Object { ConvertTo-StandInDrive $Vm $_ })
        NetworkAdapters = @($Vm.NetworkAdapters | ForEach-Object { ConvertTo-StandInNic $Vm $_ })
    }
}

function ConvertTo-StandInNic($Vm, $Nic) {
    [pscustomobject]@{
        PSTypeName = 'Microsoft.HyperV.PowerShell.VMNetworkAdapter'
        Name = $Nic.Name; Id = 'Microsoft:{0}\{1}' -f $Vm.Id.ToUpper(), $Nic.Id; VMId = [guid]$Vm.Id; VMName = $Vm.Name; SwitchName = $Nic.SwitchName
        MacAddress = $Nic.MacAddress; DynamicMacAddressEnabled = $true; IsManagementOs = $false; Connected = [bool]$Nic.SwitchName
        IPAddresses = @($(if ($Vm.State -eq 'Running') { $Nic.IPAddresses })); Status = @('Ok'); VlanId = $Nic.VlanId
    }
}

# The VM records named by -VM objects, names or ids; writes an error for each one that is not found.
function Find-StandInVm($State, $VM, [string[]]$Name, $Id) {
    $out = @()
    foreach ($v in @($VM)) {
        if ($null -eq $v) { continue }
        $vid = if ($v -is [string] -or $v -is [guid]) { [string]$v } else { [string]$v.VMId }
        $r = $State.Vms | Where-Object { $_.Id -eq $vid }
        if ($r) { $out += , $r } else { Write-Error "Hyper-V was unable to find a virtual machine with ID '$vid'." }
    }
    foreach ($n in @($Name)) {
        if (-not $n) { continue }
        $r = @($State.Vms | Where-Object { $_.Name -like $n })
        if ($r.Count) { $out += $r } else { Write-Error "Hyper-V was unable to find a virtual machine with name '$n'." }
    }
    foreach ($i in @($Id)) {
        if (-not $i) { continue }
        $g = [string]$i
        $r = $State.Vms | Where-Object { $_.Id -eq $g.Trim('{}').ToLower() }
        if ($r) { $out += , $r } else { Write-Error "Hyper-V was unable to find a virtual machine with ID '$g'." }
    }
    return , $out
}

# Runs $Change on each VM record found (inside the state lock) and saves the state and the VM configurations.
function Update-StandInVm($VM, $Name, $Id, [scriptblock]$Change, [switch]$Passthru) {
    $ids = Use-StandInState -Write {
        param($s)
        $found = Find-StandInVm $s $VM $Name $Id
        foreach ($r in $found) { & $Change $r $s; Save-StandInVmConfig $r }
        @($found | ForEach-Object { $_.Id })
    }
    if ($Passthru) { $ids | Where-Object { $_ } | ForEach-Object { Get-VM -Id $_ } }
}

function Get-VM {
    [CmdletBinding()]
    param([Parameter(Position = 0)][Alias('VMName')][string[]]$Name, [Alias('VMId')][guid[]]$Id, [string[]]$ComputerName)
    $s = Get-StandInState
    if (-not $Name -and -not $Id) { return $s.Vms | ForEach-Object { ConvertTo-StandInVm $_ $s } }
    (Find-StandInVm $s $null $Name $Id) | ForEach-Object { ConvertTo-StandInVm $_ $s }
}

function New-VM {
    [CmdletBinding()]
    param([Parameter(Position = 0)][Alias('VMName')][string]$Name = 'New Virtual Machine', [int64]$MemoryStartupBytes, [int16]$Generation = 1,
        [string]$VHDPath, [string]$NewVHDPath, [uint64]$NewVHDSizeBytes, [string]$SwitchName, [string]$Path, [string]$Version = '9.0', [string]$BootDevice, [switch]$NoVHD)
    try {
        if ($Generation -notin 1, 2) { throw "Generation $Generation is not supported." }
        if ($VHDPath) {
            $h = Read-StandInVhdHeader $VHDPath
            if ($Generation -eq 2 -and $h.Format -ne 'VHDX') { throw "The virtual hard disk '$VHDPath' is a VHD file; generation 2 virtual machines need a VHDX file." }
        }
        if ($NewVHDPath) { New-VHD -Path $NewVHDPath -SizeBytes $NewVHDSizeBytes -ErrorAction Stop | Out-Null; $VHDPath = $NewVHDPath }
        $vm = Use-StandInState -Write {
            param($s)
            if ($SwitchName -and -not ($s.Switches | Where-Object { $_.Name -eq $SwitchName })) { throw "Hyper-V was unable to find a virtual switch with name '$SwitchName'." }
            $id = [guid]::NewGuid().ToString()
            $cfg = if ($Path) { Join-Path $Path $Name } else { $s.Host.VirtualMachinePath }
            $r = [ordered]@{
                Id = $id; Name = $Name; State = 'Off'; Generation = [int]$Generation; Version = $Version
                ProcessorCount = 1; MemoryStartup = $(if ($MemoryStartupBytes) { $MemoryStartupBytes } elseif ($Generation -eq 2) { 1GB } else { 512MB })
                MemoryMinimum = 512MB; MemoryMaximum = 1TB; DynamicMemoryEnabled = $false
                Path = $cfg; ConfigurationLocation = $cfg; SnapshotFileLocation = $cfg; CreationTime = (Get-Date).ToString('o')
                Notes = ''; AutomaticCheckpointsEnabled = $true; CheckpointType = 'Production'; SecureBoot = ($Generation -eq 2)
                ScsiControllers = $(if ($Generation -eq 2) { 1 } else { 0 }); HardDrives = @(); Snapshots = @(); ParentSnapshotId = $null
                NetworkAdapters = @([ordered]@{ Name = 'Network Adapter'; Id = [guid]::NewGuid().ToString().ToUpper(); SwitchName = $SwitchName; MacAddress = (New-StandInMac); IPAddresses = @(); VlanId = 0 })
                GuestOperatingSystem = $null
            }
            if ($VHDPath) { $r.HardDrives = @([ordered]@{ ControllerType = $(if ($Generation -eq 2) { 'SCSI' } else { 'IDE' }); ControllerNumber = 0; ControllerLocation = 0; Path = $VHDPath }) }
            $s.Vms += , $r
            Save-StandInVmConfig $r
            $r
        }
        Get-VM -Id $vm.Id
    }
    catch { Write-Error $_.Exception.Message }
}

function Import-VM {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Path, [switch]$Copy, [switch]$GenerateNewId, [string]$VirtualMachinePath, [string]$SnapshotFilePath, [string]$VhdDestinationPath, [switch]$Register)
    try {
        if (-not (Test-Path -LiteralPath $Path -PathType Leaf)) { throw "The configuration file '$Path' was not found." }
        $r = Get-Content -LiteralPath $Path -Raw | ConvertFrom-Json -AsHashtable
        if (-not $r.Id -or -not $r.Name) { throw "The file '$Path' is not a virtual machine configuration." }
        $id = Use-StandInState -Write {
            param($s)
            if ($GenerateNewId) { $r.Id = [guid]::NewGuid().ToString() }
            if ($s.Vms | Where-Object { $_.Id -eq $r.Id }) { throw "The operation failed because a virtual machine with the same identifier already exists. Select a new identifier and try the operation again." }
            if ($VirtualMachinePath) { $r.ConfigurationLocation = $VirtualMachinePath; $r.Path = $VirtualMachinePath }
            elseif (-not $Copy) { $r.ConfigurationLocation = Split-Path -Parent (Split-Path -Parent $Path); $r.Path = $r.ConfigurationLocation }
            if ($SnapshotFilePath) { $r.SnapshotFileLocation = $SnapshotFilePath }
            $r.State = 'Off'
            foreach ($d in $r.HardDrives) { if (-not (Test-Path -LiteralPath $d.Path)) { throw "The virtual hard disk '$($d.Path)' of the virtual machine was not found." } }
            $s.Vms += , $r
            Save-StandInVmConfig $r
            $r.Id
        }
        Get-VM -Id $id
    }
    catch { Write-Error $_.Exception.Message }
}

function Remove-VM {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Position = 0, ValueFromPipeline)][object[]]$VM, [Alias('VMName')][string[]]$Name, [switch]$Force)
    process {
        Use-StandInState -Write {
            param($s)
            foreach ($r in (Find-StandInVm $s $VM $Name $null)) {
                if ($r.State -ne 'Off' -and -not $Force) { Write-Error "The virtual machine '$($r.Name)' must be turned off to be removed."; continue }
                $cfg = Join-Path (Join-Path $r.ConfigurationLocation 'Virtual Machines') ($r.Id.ToUpper() + '.vmcx')
                if (Test-Path -LiteralPath $cfg) { Remove-Item -LiteralPath $cfg -Force }
                $s.Vms = @($s.Vms | Where-Object { $_.Id -ne $r.Id })
            }
        } | Out-Null
    }
}

function Start-VM {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)][object[]]$VM, [Alias('VMName')][string[]]$Name, [switch]$Passthru)
    process {
        Update-StandInVm $VM $Name $null -Passthru:$Passthru {
            param($r)
            foreach ($d in $r.HardDrives) { if (-not (Test-Path -LiteralPath $d.Path)) { throw "'$($r.Name)' failed to start: the virtual hard disk '$($d.Path)' was not found." } }
            $r.State = 'Running'
        }
    }
}

function Stop-VM {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)][object[]]$VM, [Alias('VMName')][string[]]$Name, [switch]$TurnOff, [switch]$Force, [switch]$Save, [switch]$Passthru)
    process { Update-StandInVm $VM $Name $null -Passthru:$Passthru { param($r) $r.State = $(if ($Save) { 'Saved' } else { 'Off' }) } }
}

function Rename-VM {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)][object[]]$VM, [Alias('VMName')][string[]]$Name, [Parameter(Mandatory)][string]$NewName, [switch]$Passthru)
    process { Update-StandInVm $VM $Name $null -Passthru:$Passthru { param($r) $r.Name = $NewName } }
}

function Set-VM {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)][object[]]$VM, [Alias('VMName')][string[]]$Name, [string]$NewVMName, [int64]$ProcessorCount,
        [int64]$MemoryStartupBytes, [int64]$MemoryMinimumBytes, [int64]$MemoryMaximumBytes, [switch]$DynamicMemory, [switch]$StaticMemory,
        [Alias('CheckpointFileLocation')][string]$SnapshotFileLocation, [string]$Notes, [Nullable[bool]]$AutomaticCheckpointsEnabled,
        [ValidateSet('Disabled', 'Production', 'ProductionOnly', 'Standard')][string]$CheckpointType, [switch]$Passthru)
    process {
        $b = $PSBoundParameters
        Update-StandInVm $VM $Name $null -Passthru:$Passthru {
            param($r)
            if ($b.ContainsKey('NewVMName')) { $r.Name = $NewVMName }
            if ($b.ContainsKey('ProcessorCount')) { $r.ProcessorCount = $ProcessorCount }
            if ($b.ContainsKey('MemoryStartupBytes')) { $r.MemoryStartup = $MemoryStartupBytes }
            if ($b.ContainsKey('MemoryMinimumBytes')) { $r.MemoryMinimum = $MemoryMinimumBytes }
            if ($b.ContainsKey('MemoryMaximumBytes')) { $r.MemoryMaximum = $MemoryMaximumBytes }
            if ($DynamicMemory) { $r.DynamicMemoryEnabled = $true }
            if ($StaticMemory) { $r.DynamicMemoryEnabled = $false }
            if ($b.ContainsKey('SnapshotFileLocation')) { $r.SnapshotFileLocation = $SnapshotFileLocation }
            if ($b.ContainsKey('Notes')) { $r.Notes = $Notes }
            if ($null -ne $AutomaticCheckpointsEnabled) { $r.AutomaticCheckpointsEnabled = [bool]$AutomaticCheckpointsEnabled }
            if ($CheckpointType) { $r.CheckpointType = $CheckpointType }
        }
    }
}

function Set-VMProcessor {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)][object[]]$VM, [Alias('Name')][string[]]$VMName, [int64]$Count, [switch]$Passthru)
    process {
        Update-StandInVm $VM $VMName $null {
            param($r)
            if ($r.State -ne 'Off') { throw "The processor count of '$($r.Name)' can be changed only while it is turned off." }
            $r.ProcessorCount = $Count
        }
    }
}

function Get-VMProcessor {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)][object[]]$VM, [Alias('Name')][string[]]$VMName)
    process { (Find-StandInVm (Get-StandInState) $VM $VMName $null) | ForEach-Object { [pscustomobject]@{ VMName = $_.Name; VMId = [guid]$_.Id; Count = [long]$_.ProcessorCount; Reserve = 0; Maximum = 100; RelativeWeight = 100 } } }
}

function Get-VMMemory {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)][object[]]$VM, [Alias('Name')][string[]]$VMName)
    process { (Find-StandInVm (Get-StandInState) $VM $VMName $null) | ForEach-Object { [pscustomobject]@{ VMName = $_.Name; VMId = [guid]$_.Id; Startup = [long]$_.MemoryStartup; Minimum = [long]$_.MemoryMinimum; Maximum = [long]$_.MemoryMaximum; DynamicMemoryEnabled = [bool]$_.DynamicMemoryEnabled } } }
}

function Set-VMFirmware {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)][object[]]$VM, [Alias('Name')][string[]]$VMName, [ValidateSet('On', 'Off')][string]$EnableSecureBoot, [switch]$Passthru)
    process {
        Update-StandInVm $VM $VMName $null {
            param($r)
            if ($r.Generation -ne 2) { throw "The virtual machine '$($r.Name)' is generation 1 and has no firmware settings." }
            if ($EnableSecureBoot) { $r.SecureBoot = ($EnableSecureBoot -eq 'On') }
        }
    }
}

function Get-VMHost {
    [CmdletBinding()] param([string[]]$ComputerName)
    $s = Get-StandInState
    $fqdn = $s.Host.ComputerName + $(if ($s.Host.Domain -and $s.Host.Domain -ne 'WORKGROUP') { '.' + $s.Host.Domain } else { '' })
    [pscustomobject]@{ PSTypeName = 'Microsoft.HyperV.PowerShell.VMHost'; ComputerName = $s.Host.ComputerName; Name = $s.Host.ComputerName
        VirtualHardDiskPath = $s.Host.VirtualHardDiskPath; VirtualMachinePath = $s.Host.VirtualMachinePath; FullyQualifiedDomainName = $fqdn
        LogicalProcessorCount = [Environment]::ProcessorCount; MemoryCapacity = (Get-StandInMemoryBytes)
    }
}

function Set-VMHost {
    [CmdletBinding()] param([string]$VirtualMachinePath, [string]$VirtualHardDiskPath, [switch]$Passthru)
    Use-StandInState -Write { param($s) if ($VirtualMachinePath) { $s.Host.VirtualMachinePath = $VirtualMachinePath }; if ($VirtualHardDiskPath) { $s.Host.VirtualHardDiskPath = $VirtualHardDiskPath } } | Out-Null
    if ($Passthru) { Get-VMHost }
}

function ConvertTo-StandInSwitch($Sw) {
    [pscustomobject]@{ PSTypeName = 'Microsoft.HyperV.PowerShell.VMSwitch'; Id = [guid]$Sw.Id; Name = $Sw.Name; SwitchName = $Sw.Name; SwitchType = $Sw.SwitchType
        AllowManagementOS = [bool]$Sw.AllowManagementOS; NetAdapterInterfaceDescription = $Sw.NetAdapterName; Notes = ''
    }
}

function Get-VMSwitch {
    [CmdletBinding()] param([Parameter(Position = 0)][Alias('SwitchName')][string[]]$Name, [guid[]]$Id, [string]$SwitchType)
    $all = @((Get-StandInState).Switches)
    if ($Name) { $all = @($all | Where-Object { $sw = $_; $Name | Where-Object { $sw.Name -like $_ } }) }
    if ($Id) { $all = @($all | Where-Object { $Id -contains [guid]$_.Id }) }
    if ($SwitchType) { $all = @($all | Where-Object { $_.SwitchType -eq $SwitchType }) }
    if (($Name -or $Id) -and $all.Count -eq 0) { Write-Error "Hyper-V was unable to find a virtual switch with name '$Name$Id'." }
    $all | ForEach-Object { ConvertTo-StandInSwitch $_ }
}

function New-VMSwitch {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][Alias('SwitchName')][string]$Name, [ValidateSet('Internal', 'Private', 'External')][string]$SwitchType, [string]$NetAdapterName, [Nullable[bool]]$AllowManagementOS)
    $type = if ($NetAdapterName) { 'External' } elseif ($SwitchType) { $SwitchType } else { 'Private' }
    $mgmt = if ($null -ne $AllowManagementOS) { [bool]$AllowManagementOS } else { $type -ne 'Private' }
    $sw = Use-StandInState -Write {
        param($s)
        if ($s.Switches | Where-Object { $_.Name -eq $Name }) { throw "A virtual switch named '$Name' already exists." }
        $r = [ordered]@{ Id = [guid]::NewGuid().ToString(); Name = $Name; SwitchType = $type; AllowManagementOS = $mgmt; NetAdapterName = $NetAdapterName }
        $s.Switches += , $r
        $r
    }
    ConvertTo-StandInSwitch $sw
}

function Get-VMNetworkAdapter {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)][object[]]$VM, [Alias('VMName')][string[]]$Name, [switch]$All, [switch]$ManagementOS)
    process { (Find-StandInVm (Get-StandInState) $VM $Name $null) | ForEach-Object { $v = $_; $v.NetworkAdapters | ForEach-Object { ConvertTo-StandInNic $v $_ } } }
}

function Set-VMNetworkAdapterVlan {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)][object[]]$VM, [Alias('Name')][string[]]$VMName, [switch]$Access, [switch]$Untagged, [int]$VlanId)
    process { Update-StandInVm $VM $VMName $null { param($r) foreach ($n in $r.NetworkAdapters) { $n.VlanId = $(if ($Untagged) { 0 } else { $VlanId }) } } }
}

# What the guest's integration services report to the host (KVP exchange): its OS name and the IP addresses of its
# network adapters. Seen by Msvm_SummaryInformation, Msvm_GuestNetworkAdapterConfiguration and Get-VMNetworkAdapter
# while the VM runs.
function Set-StandInVMGuest {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)][object[]]$VM, [Alias('Name')][string[]]$VMName, [string]$OperatingSystem, [string[]]$IPAddresses)
    process {
        $b = $PSBoundParameters
        Update-StandInVm $VM $VMName $null {
            param($r)
            if ($b.ContainsKey('OperatingSystem')) { $r.GuestOperatingSystem = $OperatingSystem }
            if ($b.ContainsKey('IPAddresses') -and $r.NetworkAdapters.Count) { $r.NetworkAdapters[0].IPAddresses = @($IPAddresses) }
        }
    }
}

function Get-VMHardDiskDrive {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)][Alias('VMSnapshot', 'VMCheckpoint')][object[]]$VM, [Alias('Name')][string[]]$VMName,
        [string]$ControllerType, [int]$ControllerNumber = -1, [int]$ControllerLocation = -1)
    process {
        $s = Get-StandInState
        $out = @()
        $vmArgs = @()
        foreach ($o in @($VM)) {
            if ($null -ne $o -and $o.PSObject.Properties['SnapshotType']) {
                $v = $s.Vms | Where-Object { $_.Id -eq [string]$o.VMId }
                $sn = $v.Snapshots | Where-Object { $_.Id -eq [string]$o.Id }
                if (-not $sn) { Write-Error "Hyper-V was unable to find the checkpoint '$($o.Name)'."; continue }
                $out += @($sn.HardDrives | ForEach-Object { ConvertTo-StandInDrive $v $_ $sn })
            }
            elseif ($null -ne $o) { $vmArgs += , $o }
        }
        if ($vmArgs.Count -or $VMName) { (Find-StandInVm $s $vmArgs $VMName $null) | ForEach-Object { $v = $_; $out += @($v.HardDrives | ForEach-Object { ConvertTo-StandInDrive $v $_ }) } }
        $out | Where-Object { (-not $ControllerType -or $_.ControllerType -eq $ControllerType) -and ($ControllerNumber -lt 0 -or $_.ControllerNumber -eq $ControllerNumber) -and ($ControllerLocation -lt 0 -or $_.ControllerLocation -eq $ControllerLocation) }
    }
}

function Add-VMHardDiskDrive {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)][object[]]$VM, [Alias('Name')][string[]]$VMName, [ValidateSet('IDE', 'SCSI')][string]$ControllerType,
        [Nullable[int]]$ControllerNumber, [Nullable[int]]$ControllerLocation, [string]$Path, [switch]$Passthru)
    process {
        if ($Path -and -not (Test-Path -LiteralPath $Path)) { Write-Error "Failed to add device 'Virtual Hard Disk': the file '$Path' was not found."; return }
        Update-StandInVm $VM $VMName $null {
            param($r)
            $type = if ($ControllerType) { $ControllerType } elseif ($r.Generation -eq 2) { 'SCSI' } else { 'IDE' }
            if ($type -eq 'IDE' -and $r.Generation -eq 2) { throw "Generation 2 virtual machines have no IDE controller." }
            $ctrls = if ($type -eq 'IDE') { 2 } else { [int]$r.ScsiControllers }
            $slots = if ($type -eq 'IDE') { 2 } else { 64 }
            $num = if ($null -ne $ControllerNumber) { $ControllerNumber } else { 0 }
            if ($num -ge $ctrls) { throw "The virtual machine '$($r.Name)' has no $type controller number $num." }
            $taken = @($r.HardDrives | Where-Object { $_.ControllerType -eq $type -and $_.ControllerNumber -eq $num } | ForEach-Object { [int]$_.ControllerLocation })
            $loc = if ($null -ne $ControllerLocation) { $ControllerLocation } else { (0..($slots - 1) | Where-Object { $taken -notcontains $_ } | Select-Object -First 1) }
            if ($null -eq $loc -or $loc -ge $slots) { throw "No free location on $type controller $num of '$($r.Name)'." }
            if ($taken -contains $loc) { throw "The location $loc on $type controller $num of '$($r.Name)' is already in use." }
            $r.HardDrives += , [ordered]@{ ControllerType = $type; ControllerNumber = $num; ControllerLocation = $loc; Path = $Path }
        }
        if ($Passthru) { Get-VMHardDiskDrive -VMName $VMName -VM $VM | Select-Object -Last 1 }
    }
}

function Remove-VMHardDiskDrive {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)][object[]]$VMHardDiskDrive, [Alias('Name')][string]$VMName, [string]$ControllerType, [Nullable[int]]$ControllerNumber, [Nullable[int]]$ControllerLocation)
    process {
        $sel = @()
        foreach ($d in @($VMHardDiskDrive)) { if ($d) { $sel += , @{ Vm = [string]$d.VMId; T = $d.ControllerType; N = [int]$d.ControllerNumber; L = [int]$d.ControllerLocation } } }
        if ($VMName) {
            $v = (Get-StandInState).Vms | Where-Object { $_.Name -eq $VMName } | Select-Object -First 1
            if (-not $v) { Write-Error "Hyper-V was unable to find a virtual machine with name '$VMName'."; return }
            $sel += , @{ Vm = $v.Id; T = $ControllerType; N = [int]$ControllerNumber; L = [int]$ControllerLocation }
        }
        foreach ($x in $sel) {
            Update-StandInVm $x.Vm $null $null {
                param($r)
                $keep = @($r.HardDrives | Where-Object { -not ($_.ControllerType -eq $x.T -and [int]$_.ControllerNumber -eq $x.N -and [int]$_.ControllerLocation -eq $x.L) })
                if ($keep.Count -eq $r.HardDrives.Count) { throw "No hard disk drive at $($x.T) $($x.N):$($x.L) of '$($r.Name)'." }
                $r.HardDrives = $keep
            }
        }
    }
}

function Get-VMScsiController {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)][object[]]$VM, [Alias('Name')][string[]]$VMName, [Nullable[int]]$ControllerNumber)
    process {
        (Find-StandInVm (Get-StandInState) $VM $VMName $null) | ForEach-Object {
            $v = $_
            for ($i = 0; $i -lt [int]$v.ScsiControllers; $i++) {
                if ($null -ne $ControllerNumber -and $ControllerNumber -ne $i) { continue }
                [pscustomobject]@{ Name = 'SCSI Controller'; Id = 'Microsoft:{0}\SCSI{1}' -f $v.Id.ToUpper(), $i; ControllerNumber = $i; VMId = [guid]$v.Id; VMName = $v.Name
                    Drives = @($v.HardDrives | Where-Object { $_.ControllerType -eq 'SCSI' -and [int]$_.ControllerNumber -eq $i } | ForEach-Object { ConvertTo-StandInDrive $v $_ })
                }
            }
        }
    }
}

function Add-VMScsiController {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)][object[]]$VM, [Alias('Name')][string[]]$VMName, [switch]$Passthru)
    process { Update-StandInVm $VM $VMName $null { param($r) if ([int]$r.ScsiControllers -ge 4) { throw "The virtual machine '$($r.Name)' already has 4 SCSI controllers." }; $r.ScsiControllers = [int]$r.ScsiControllers + 1 } }
}

#endregion

#region checkpoints

function ConvertTo-StandInSnapshot($Vm, $Sn, $State) {
    $parent = if ($Sn.ParentSnapshotId) { $Vm.Snapshots | Where-Object { $_.Id -eq $Sn.ParentSnapshotId } } else { $null }
    [pscustomobject]@{
        PSTypeName = 'Microsoft.HyperV.PowerShell.VMSnapshot'
        Id = [guid]$Sn.Id; Name = $Sn.Name; SnapshotType = 'Standard'; CheckpointType = 'Standard'; Notes = $Sn.Notes; CreationTime = [datetime]$Sn.CreationTime
        VMId = [guid]$Vm.Id; VMName = $Vm.Name; ComputerName = $State.Host.ComputerName; IsDeleted = $false; IsClustered = $false
        ParentSnapshotId = $(if ($Sn.ParentSnapshotId) { [guid]$Sn.ParentSnapshotId } else { $null }); ParentSnapshotName = $parent.Name
        ParentCheckpointId = $(if ($Sn.ParentSnapshotId) { [guid]$Sn.ParentSnapshotId } else { $null }); ParentCheckpointName = $parent.Name
        Path = $Vm.SnapshotFileLocation; Generation = [int]$Vm.Generation; Version = $Vm.Version; State = $Sn.State
        ProcessorCount = [long]$Sn.ProcessorCount; MemoryStartup = [long]$Sn.MemoryStartup; MemoryMinimum = [long]$Vm.MemoryMinimum; MemoryMaximum = [long]$Vm.MemoryMaximum
        DynamicMemoryEnabled = [bool]$Vm.DynamicMemoryEnabled; SizeOfSystemFiles = [long]0
        HardDrives = @($Sn.HardDrives | ForEach-Object { ConvertTo-StandInDrive $Vm $_ $Sn })
    }
}

function Get-VMSnapshot {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)][object[]]$VM, [Alias('VMName')][string[]]$VMNameArg, [Parameter(Position = 1)][string]$Name, [guid]$Id,
        [object]$ChildOf, [object]$ParentOf, [string]$SnapshotType)
    process {
        $s = Get-StandInState
        if ($PSBoundParameters.ContainsKey('Id')) {
            $hit = foreach ($v in $s.Vms) { foreach ($sn in $v.Snapshots) { if ($sn.Id -eq $Id.ToString()) { ConvertTo-StandInSnapshot $v $sn $s } } }
            if (-not $hit) { Write-Error "Hyper-V was unable to find a checkpoint with ID '$Id'." }
            return $hit
        }
        if ($ChildOf) {
            $v = $s.Vms | Where-Object { $_.Id -eq [string]$ChildOf.VMId }
            return $v.Snapshots | Where-Object { $_.ParentSnapshotId -eq [string]$ChildOf.Id } | ForEach-Object { ConvertTo-StandInSnapshot $v $_ $s }
        }
        $vms = if ($VM -or $VMNameArg) { Find-StandInVm $s $VM $VMNameArg $null } else { $s.Vms }
        foreach ($v in $vms) { $v.Snapshots | Where-Object { -not $Name -or $_.Name -like $Name } | ForEach-Object { ConvertTo-StandInSnapshot $v $_ $s } }
    }
}

function Checkpoint-VM {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)][object[]]$VM, [Alias('VMName')][string[]]$Name, [Parameter(Position = 1)][string]$SnapshotName, [switch]$Passthru)
    process {
        $made = Use-StandInState -Write {
            param($s)
            $res = @()
            foreach ($r in (Find-StandInVm $s $VM $Name $null)) {
                if ($r.CheckpointType -eq 'Disabled') { Write-Error "Checkpoints are disabled for '$($r.Name)'."; continue }
                $sid = [guid]::NewGuid().ToString()
                $sn = [ordered]@{ Id = $sid; Name = $(if ($SnapshotName) { $SnapshotName } else { '{0} - ({1})' -f $r.Name, (Get-Date -Format 'M/d/yyyy - h:mm:ss tt') })
                    CreationTime = (Get-Date).ToString('o'); ParentSnapshotId = $r.ParentSnapshotId; Notes = ''; State = $r.State
                    ProcessorCount = $r.ProcessorCount; MemoryStartup = $r.MemoryStartup; HardDrives = @()
                }
                # The checkpoint keeps the disks as they are; the VM goes on in a new differencing disk beside each one.
                foreach ($d in $r.HardDrives) {
                    $sn.HardDrives += , [ordered]@{ ControllerType = $d.ControllerType; ControllerNumber = $d.ControllerNumber; ControllerLocation = $d.ControllerLocation; Path = $d.Path }
                    if (-not $d.Path) { continue }
                    $dir = Split-Path -Parent $d.Path
                    $leaf = [IO.Path]::GetFileNameWithoutExtension($d.Path) -replace '_[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}$', ''
                    $ext = if ((Get-StandInVhdFormat $d.Path) -eq 'VHD') { '.avhd' } else { '.avhdx' }
                    $child = Join-Path $dir ('{0}_{1}{2}' -f $leaf, [guid]::NewGuid().ToString().ToUpper(), $ext)
                    New-VHD -Path $child -ParentPath $d.Path -ErrorAction Stop | Out-Null
                    $d.Path = $child
                }
                $r.Snapshots += , $sn
                $r.ParentSnapshotId = $sid
                $dir = Join-Path $r.SnapshotFileLocation 'Snapshots'
                New-Item -ItemType Directory -Path $dir -Force | Out-Null
                $sn | ConvertTo-Json -Depth 10 | Set-Content -LiteralPath (Join-Path $dir ($sid.ToUpper() + '.vmcx')) -Encoding utf8
                Save-StandInVmConfig $r
                $res += $sid
            }
            , $res
        }
        if ($Passthru) { foreach ($m in @($made)) { Get-VMSnapshot -Id $m } }
    }
}

function Rename-VMSnapshot {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline)][object[]]$VM, [Alias('VMSnapshot')][object[]]$InputSnapshot, [Alias('VMName')][string[]]$VMNameArg,
        [Parameter(Position = 1)][string]$Name, [Parameter(Mandatory)][string]$NewName, [switch]$Passthru)
    process {
        $pairs = @()
        foreach ($o in @($VM) + @($InputSnapshot)) { if ($o -and $o.PSObject.Properties['SnapshotType']) { $pairs += , @([string]$o.VMId, [string]$o.Id) } }
        $vmObjs = @(@($VM) | Where-Object { $_ -and -not $_.PSObject.Properties['SnapshotType'] })
        Use-StandInState -Write {
            param($s)
            foreach ($r in (Find-StandInVm $s $vmObjs $VMNameArg $null)) { foreach ($sn in $r.Snapshots) { if ($sn.Name -eq $Name) { $pairs += , @($r.Id, $sn.Id) } } }
            if ($pairs.Count -eq 0) { Write-Error "Hyper-V was unable to find a checkpoint named '$Name'." }
            foreach ($p in $pairs) { (($s.Vms | Where-Object { $_.Id -eq $p[0] }).Snapshots | Where-Object { $_.Id -eq $p[1] }).Name = $NewName }
            foreach ($r in $s.Vms) { Save-StandInVmConfig $r }
        } | Out-Null
    }
}

function Remove-VMSnapshot {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Position = 0, ValueFromPipeline)][Alias('VMSnapshot')][object[]]$InputObject, [Alias('VMName')][string[]]$VMNameArg, [string]$Name, [switch]$IncludeAllChildSnapshots)
    process {
        $pairs = @()
        foreach ($o in @($InputObject)) {
            if (-not $o) { continue }
            if ($o.PSObject.Properties['SnapshotType']) { $pairs += , @([string]$o.VMId, [string]$o.Id) }
            else { Get-VMSnapshot -VM $o -Name $Name | ForEach-Object { $pairs += , @([string]$_.VMId, [string]$_.Id) } }
        }
        if ($VMNameArg) { Get-VMSnapshot -VMName $VMNameArg -Name $Name | ForEach-Object { $pairs += , @([string]$_.VMId, [string]$_.Id) } }
        foreach ($p in $pairs) {
            try {
                Use-StandInState -Write {
                    param($s)
                    $r = $s.Vms | Where-Object { $_.Id -eq $p[0] }
                    $sn = $r.Snapshots | Where-Object { $_.Id -eq $p[1] }
                    if (-not $sn) { return }
                    Remove-StandInSnapshotRecord $r $sn
                    Save-StandInVmConfig $r
                    $f = Join-Path (Join-Path $r.SnapshotFileLocation 'Snapshots') ($sn.Id.ToUpper() + '.vmcx')
                    if (Test-Path -LiteralPath $f) { Remove-Item -LiteralPath $f -Force }
                } | Out-Null
            }
            catch { Write-Error $_.Exception.Message }
        }
    }
}

# Drops one checkpoint: its children take its parent, and each of its disks that has a single differencing child is
# merged with that child into the checkpoint's disk (what the VM or the next checkpoint used moves to it).
function Remove-StandInSnapshotRecord($Vm, $Sn) {
    foreach ($c in $Vm.Snapshots) { if ($c.ParentSnapshotId -eq $Sn.Id) { $c.ParentSnapshotId = $Sn.ParentSnapshotId } }
    if ($Vm.ParentSnapshotId -eq $Sn.Id) { $Vm.ParentSnapshotId = $Sn.ParentSnapshotId }
    $Vm.Snapshots = @($Vm.Snapshots | Where-Object { $_.Id -ne $Sn.Id })
    $users = @($Vm.HardDrives) + @($Vm.Snapshots | ForEach-Object { $_.HardDrives })
    foreach ($d in $Sn.HardDrives) {
        if (-not $d.Path -or -not (Test-Path -LiteralPath $d.Path)) { continue }
        if (@($users | Where-Object { $_.Path -eq $d.Path }).Count) { continue }
        $kids = @($users | Where-Object { $_.Path -and (Test-Path -LiteralPath $_.Path) } | ForEach-Object { $_.Path } | Select-Object -Unique |
            Where-Object { $h = Read-StandInVhdHeader $_; $h.Type -eq 'Differencing' -and $h.ParentPath -eq $d.Path })
        if ($kids.Count -ne 1) { continue }
        $kid = $kids[0]
        $map = Read-StandInZip (Read-StandInVhdData $d.Path)
        $part = Read-StandInZip (Read-StandInVhdData $kid)
        foreach ($k in $part.Keys) { $map[$k] = $part[$k] }
        Write-StandInVhd $d.Path (Read-StandInVhdHeader $d.Path) (ConvertTo-StandInZip $map)
        # The disks that were children of the merged one now have the checkpoint's disk as parent.
        $dh = Read-StandInVhdHeader $d.Path
        foreach ($g in @($users | Where-Object { $_.Path -and $_.Path -ne $kid -and (Test-Path -LiteralPath $_.Path) } | ForEach-Object { $_.Path } | Select-Object -Unique)) {
            $gh = Read-StandInVhdHeader $g
            if ($gh.Type -eq 'Differencing' -and $gh.ParentPath -eq $kid) { $gh.ParentPath = $d.Path; $gh.ParentIdentifier = $dh.DiskIdentifier; Write-StandInVhd $g $gh (Read-StandInVhdData $g) }
        }
        Remove-Item -LiteralPath $kid -Force
        foreach ($u in $users) { if ($u.Path -eq $kid) { $u.Path = $d.Path } }
    }
}

#endregion

#region storage

function ConvertTo-StandInDisk($D, $State) {
    $size = if ($D.Size) { [uint64]$D.Size } else { [uint64](($D.Partitions | ForEach-Object { Get-StandInPartitionSize $_ } | Measure-Object -Sum).Sum) }
    [pscustomobject]@{
        PSTypeName = 'Microsoft.Management.Infrastructure.CimInstance#ROOT/Microsoft/Windows/Storage/MSFT_Disk'
        Number = [int]$D.Number; Guid = $D.Guid; Location = $D.Location; BusType = $D.BusType; FriendlyName = $D.FriendlyName; Model = $D.Model
        Path = '\\?\{0}#disk{1}' -f $D.BusType.ToLower().Replace(' ', ''), $D.Guid; UniqueId = ($D.Guid -replace '[{}-]', '')
        SerialNumber = ($D.Guid -replace '[{}-]', '').Substring(0, 12); Size = $size; AllocatedSize = $size
        IsOffline = [bool]$D.IsOffline; IsReadOnly = [bool]$D.IsReadOnly; IsSystem = [bool]$D.IsSystem; IsBoot = [bool]$D.IsSystem
        OperationalStatus = $(if ($D.IsOffline) { 'Offline' } else { 'Online' }); PartitionStyle = $(if ($D.Partitions.Count) { 'GPT' } else { 'RAW' })
        NumberOfPartitions = [int]$D.Partitions.Count; SessionIdentifier = $D.SessionIdentifier
    }
}

function Get-StandInPartitionSize($P) {
    if ($P.Size) { return [uint64]$P.Size }
    if ($P.Root -and (Test-Path -LiteralPath $P.Root)) { return [uint64](New-Object IO.DriveInfo $P.Root).TotalSize }
    return [uint64]0
}

function Get-Disk {
    [CmdletBinding()]
    param([Parameter(Position = 0)][uint32[]]$Number, [Parameter(ValueFromPipeline)][object[]]$IscsiSession, [string[]]$FriendlyName, [string[]]$SerialNumber)
    begin { $s = Get-StandInState; $any = $false }
    process {
        foreach ($o in @($IscsiSession)) {
            if (-not $o) { continue }
            $any = $true
            $s.Disks | Where-Object { $_.SessionIdentifier -and $_.SessionIdentifier -eq $o.SessionIdentifier } | ForEach-Object { ConvertTo-StandInDisk $_ $s }
        }
    }
    end {
        if ($any) { return }
        $all = @($s.Disks)
        if ($PSBoundParameters.ContainsKey('Number')) {
            $all = @($all | Where-Object { $Number -contains [uint32]$_.Number })
            if ($all.Count -eq 0) { Write-Error "No MSFT_Disk objects found with property 'Number' equal to '$Number'." }
        }
        if ($FriendlyName) { $all = @($all | Where-Object { $_.FriendlyName -in $FriendlyName }) }
        $all | ForEach-Object { ConvertTo-StandInDisk $_ $s }
    }
}

function Set-Disk {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipelineByPropertyName)][uint32]$Number, [Nullable[bool]]$IsOffline, [Nullable[bool]]$IsReadOnly, [string]$Guid)
    process {
        Use-StandInState -Write {
            param($s)
            $d = $s.Disks | Where-Object { $_.Number -eq $Number }
            if (-not $d) { Write-Error "No MSFT_Disk objects found with property 'Number' equal to '$Number'."; return }
            if ($null -ne $IsOffline) { if ($IsOffline -and $d.IsSystem) { Write-Error 'The system disk cannot be taken offline.'; return }; $d.IsOffline = [bool]$IsOffline }
            if ($null -ne $IsReadOnly) { $d.IsReadOnly = [bool]$IsReadOnly }
            if ($Guid) { $d.Guid = $Guid }
        } | Out-Null
    }
}

function Update-HostStorageCache { [CmdletBinding()] param() Get-StandInState | Out-Null }

function ConvertTo-StandInPartition($D, $P) {
    [pscustomobject]@{
        PSTypeName = 'Microsoft.Management.Infrastructure.CimInstance#ROOT/Microsoft/Windows/Storage/MSFT_Partition'
        DiskNumber = [int]$D.Number; PartitionNumber = [int]$P.PartitionNumber; DriveLetter = $(if ($P.DriveLetter) { [char]$P.DriveLetter } else { [char]0 })
        AccessPaths = [string[]]@($P.AccessPaths | Where-Object { $_ }); Size = (Get-StandInPartitionSize $P); Type = $P.Type; IsOffline = [bool]$D.IsOffline; IsReadOnly = [bool]$D.IsReadOnly
        DiskPath = '\\?\disk' + $D.Guid; Guid = '{' + [guid]::new(([Security.Cryptography.MD5]::HashData([Text.Encoding]::UTF8.GetBytes($D.Guid + $P.PartitionNumber)))) + '}'
    }
}

function Get-Partition {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipelineByPropertyName)][Alias('Number')][uint32[]]$DiskNumber, [uint32[]]$PartitionNumber, [char[]]$DriveLetter)
    process {
        $s = Get-StandInState
        $hits = foreach ($d in $s.Disks) {
            if ($DiskNumber -and $DiskNumber -notcontains [uint32]$d.Number) { continue }
            foreach ($p in $d.Partitions) {
                if ($PartitionNumber -and $PartitionNumber -notcontains [uint32]$p.PartitionNumber) { continue }
                if ($DriveLetter -and -not ($p.DriveLetter -and $DriveLetter -contains [char]$p.DriveLetter)) { continue }
                ConvertTo-StandInPartition $d $p
            }
        }
        if (($DiskNumber -or $PartitionNumber -or $DriveLetter) -and -not $hits) { Write-Error "No MSFT_Partition objects found with property 'DiskNumber' equal to '$DiskNumber' and 'PartitionNumber' equal to '$PartitionNumber'." }
        $hits
    }
}

function Set-StandInAccessPath([uint32]$DiskNumber, [uint32]$PartitionNumber, [string]$AccessPath, [switch]$Remove) {
    Use-StandInState -Write {
        param($s)
        $d = $s.Disks | Where-Object { $_.Number -eq $DiskNumber }
        $p = $d.Partitions | Where-Object { $_.PartitionNumber -eq $PartitionNumber }
        if (-not $p) { throw "No partition $PartitionNumber on disk $DiskNumber." }
        $ap = $AccessPath.TrimEnd('\', '/')
        if ($ap -match '^[A-Za-z]:$') {
            if ($Remove) { $p.DriveLetter = $null } else { $p.DriveLetter = $ap.Substring(0, 1).ToUpper() }
            $entry = $ap.ToUpper() + '\'
        }
        else {
            $entry = $ap + '\'
            if ($Remove) {
                if ((Get-Item -LiteralPath $ap -Force -ErrorAction SilentlyContinue).LinkType) { Remove-Item -LiteralPath $ap -Force; New-Item -ItemType Directory -Path $ap | Out-Null }
            }
            else {
                if (-not (Test-Path -LiteralPath $ap -PathType Container)) { throw "The access path '$AccessPath' is not valid: the folder does not exist." }
                if (Get-ChildItem -LiteralPath $ap -Force) { throw "The access path '$AccessPath' is not valid: the folder is not empty." }
                if ($d.IsOffline) { throw "The disk $DiskNumber is offline." }
                if (-not $p.Root) { $p.Root = Get-StandInPartitionRoot $d $PartitionNumber; New-Item -ItemType Directory -Path $p.Root -Force | Out-Null }
                Remove-Item -LiteralPath $ap -Force
                New-Item -ItemType SymbolicLink -Path $ap -Target $p.Root | Out-Null
            }
        }
        if ($Remove) { $p.AccessPaths = @($p.AccessPaths | Where-Object { $_ -ne $entry }) }
        elseif ($p.AccessPaths -notcontains $entry) { $p.AccessPaths = @($entry) + @($p.AccessPaths | Where-Object { $_ }) }
    } | Out-Null
}

function Add-PartitionAccessPath {
    [CmdletBinding()]
    param([Parameter(ValueFromPipelineByPropertyName)][uint32]$DiskNumber, [Parameter(ValueFromPipelineByPropertyName)][uint32]$PartitionNumber, [Parameter(Mandatory)][string]$AccessPath, [switch]$AssignDriveLetter, [switch]$PassThru)
    process { try { Set-StandInAccessPath $DiskNumber $PartitionNumber $AccessPath } catch { Write-Error $_.Exception.Message } }
}

function Remove-PartitionAccessPath {
    [CmdletBinding()]
    param([Parameter(ValueFromPipelineByPropertyName)][uint32]$DiskNumber, [Parameter(ValueFromPipelineByPropertyName)][uint32]$PartitionNumber, [Parameter(Mandatory)][string]$AccessPath, [switch]$PassThru)
    process { try { Set-StandInAccessPath $DiskNumber $PartitionNumber $AccessPath -Remove } catch { Write-Error $_.Exception.Message } }
}

#endregion

#region iSCSI initiator

# One iSCSI login to a portal (RFC 7143), in the operational stage straight to full feature phase; for a discovery
# session it then asks SendTargets=All. Returns the target names (discovery) or $true (normal login); throws otherwise.
function Invoke-StandInIscsiLogin([string]$Address, [int]$Port, [string]$TargetName, [string]$InitiatorName) {
    $tcp = New-Object Net.Sockets.TcpClient
    try {
        $tcp.ReceiveTimeout = 10000; $tcp.SendTimeout = 10000
        if (-not $tcp.ConnectAsync($Address, $Port).Wait(10000)) { throw "Connection to the target portal $($Address):$Port timed out." }
        $ns = $tcp.GetStream()
        $itt = 1
        $send = {
            param([byte]$op, [byte]$flags, [string]$text, [byte[]]$extra, [uint32]$cmdSn)
            $data = [Text.Encoding]::UTF8.GetBytes($text)
            $pdu = New-Object byte[] (48 + [Math]::Ceiling($data.Length / 4) * 4)
            $pdu[0] = $op; $pdu[1] = $flags
            $pdu[5] = [byte](($data.Length -shr 16) -band 255); $pdu[6] = [byte](($data.Length -shr 8) -band 255); $pdu[7] = [byte]($data.Length -band 255)
            if ($extra) { [Array]::Copy($extra, 0, $pdu, 8, $extra.Length) }
            $pdu[16] = 0; $pdu[17] = 0; $pdu[18] = 0; $pdu[19] = [byte]$itt
            $pdu[24] = [byte](($cmdSn -shr 24) -band 255); $pdu[25] = [byte](($cmdSn -shr 16) -band 255); $pdu[26] = [byte](($cmdSn -shr 8) -band 255); $pdu[27] = [byte]($cmdSn -band 255)
            [Array]::Copy($data, 0, $pdu, 48, $data.Length)
            $ns.Write($pdu, 0, $pdu.Length)
        }
        $recv = {
            $bhs = New-Object byte[] 48; $got = 0
            while ($got -lt 48) { $n = $ns.Read($bhs, $got, 48 - $got); if ($n -le 0) { throw 'The target closed the connection.' }; $got += $n }
            $len = ([int]$bhs[5] -shl 16) + ([int]$bhs[6] -shl 8) + [int]$bhs[7]
            $pad = [Math]::Ceiling($len / 4) * 4
            $body = New-Object byte[] $pad; $got = 0
            while ($got -lt $pad) { $n = $ns.Read($body, $got, $pad - $got); if ($n -le 0) { throw 'The target closed the connection.' }; $got += $n }
            @{ Op = $bhs[0] -band 63; Flags = $bhs[1]; Status = $bhs[36]; Detail = $bhs[37]; Text = [Text.Encoding]::UTF8.GetString($body, 0, $len) }
        }
        $keys = "InitiatorName=$InitiatorName`0" + $(if ($TargetName) { "TargetName=$TargetName`0SessionType=Normal`0" } else { "SessionType=Discovery`0" }) + "HeaderDigest=None`0DataDigest=None`0"
        # ISID (qualifier type random), TSIH 0 at bytes 8..15; CID 0.
        $isid = [byte[]](0x80, 0, 0, 0x37, 0, 1, 0, 0)
        & $send 0x43 0x87 $keys $isid 1
        $r = & $recv
        if ($r.Op -ne 0x23) { throw "The target portal answered an unexpected PDU (opcode 0x{0:X2})." -f $r.Op }
        if ($r.Status -ne 0) { throw "Login to the target failed: status class $($r.Status), detail $($r.Detail)." }
        if ($TargetName) { return $true }
        $itt = 2
        & $send 0x44 0x80 "SendTargets=All`0" ([byte[]](0, 0, 0, 0, 0, 0, 0, 0)) 2
        $r = & $recv
        if ($r.Op -ne 0x24) { throw "The target portal answered an unexpected PDU (opcode 0x{0:X2})." -f $r.Op }
        return , @($r.Text.Split([char]0) | Where-Object { $_.StartsWith('TargetName=') } | ForEach-Object { $_.Substring(11) })
    }
    finally { $tcp.Dispose() }
}

function Update-StandInPortalTargets($State, $Portal) {
    $names = Invoke-StandInIscsiLogin $Portal.TargetPortalAddress $Portal.TargetPortalPortNumber $null $State.Host.InitiatorName
    $key = '{0}:{1}' -f $Portal.TargetPortalAddress, $Portal.TargetPortalPortNumber
    $State.Iscsi.Targets = @($State.Iscsi.Targets | Where-Object { $_.Portal -ne $key -or ($names -contains $_.NodeAddress) })
    foreach ($n in $names) { if (-not ($State.Iscsi.Targets | Where-Object { $_.NodeAddress -eq $n })) { $State.Iscsi.Targets += , [ordered]@{ NodeAddress = $n; Portal = $key } } }
}

function ConvertTo-StandInPortal($P, $State) {
    [pscustomobject]@{ PSTypeName = 'Microsoft.Management.Infrastructure.CimInstance#ROOT/Microsoft/Windows/Storage/MSFT_iSCSITargetPortal'
        TargetPortalAddress = $P.TargetPortalAddress; TargetPortalPortNumber = [uint16]$P.TargetPortalPortNumber; InitiatorInstanceName = $null; InitiatorPortalAddress = $null; IsDataDigest = $false; IsHeaderDigest = $false
    }
}

function Get-IscsiTargetPortal {
    [CmdletBinding()] param([string[]]$TargetPortalAddress)
    $s = Get-StandInState
    $s.Iscsi.Portals | Where-Object { -not $TargetPortalAddress -or $TargetPortalAddress -contains $_.TargetPortalAddress } | ForEach-Object { ConvertTo-StandInPortal $_ $s }
}

function New-IscsiTargetPortal {
    [CmdletBinding()] param([Parameter(Mandatory)][string]$TargetPortalAddress, [uint16]$TargetPortalPortNumber = 3260, [string]$InitiatorPortalAddress)
    try {
        $p = Use-StandInState -Write {
            param($s)
            $p = $s.Iscsi.Portals | Where-Object { $_.TargetPortalAddress -eq $TargetPortalAddress -and $_.TargetPortalPortNumber -eq $TargetPortalPortNumber }
            if (-not $p) { $p = [ordered]@{ TargetPortalAddress = $TargetPortalAddress; TargetPortalPortNumber = [int]$TargetPortalPortNumber } }
            Update-StandInPortalTargets $s $p
            if (-not ($s.Iscsi.Portals | Where-Object { $_.TargetPortalAddress -eq $TargetPortalAddress -and $_.TargetPortalPortNumber -eq $TargetPortalPortNumber })) { $s.Iscsi.Portals += , $p }
            $p
        }
        ConvertTo-StandInPortal $p $null
    }
    catch { Write-Error ("Failed to add the target portal {0}:{1}: {2}" -f $TargetPortalAddress, $TargetPortalPortNumber, $_.Exception.Message) }
}

function Update-IscsiTargetPortal {
    [CmdletBinding()] param([Parameter(Mandatory, ValueFromPipelineByPropertyName)][string[]]$TargetPortalAddress, [Parameter(ValueFromPipelineByPropertyName)][uint16]$TargetPortalPortNumber)
    process {
        Use-StandInState -Write {
            param($s)
            foreach ($p in @($s.Iscsi.Portals | Where-Object { $TargetPortalAddress -contains $_.TargetPortalAddress -and (-not $TargetPortalPortNumber -or $_.TargetPortalPortNumber -eq $TargetPortalPortNumber) })) {
                try { Update-StandInPortalTargets $s $p } catch { Write-Error $_.Exception.Message }
            }
        } | Out-Null
    }
}

function Get-IscsiTarget {
    [CmdletBinding()] param([Parameter(ValueFromPipeline)][object[]]$IscsiTargetPortal, [string[]]$NodeAddress)
    begin { $s = Get-StandInState; $keys = @() }
    process { foreach ($p in @($IscsiTargetPortal)) { if ($p) { $keys += '{0}:{1}' -f $p.TargetPortalAddress, $p.TargetPortalPortNumber } } }
    end {
        $s.Iscsi.Targets | Where-Object { (-not $keys -or $keys -contains $_.Portal) -and (-not $NodeAddress -or $NodeAddress -contains $_.NodeAddress) } | ForEach-Object {
            $n = $_.NodeAddress
            [pscustomobject]@{ PSTypeName = 'Microsoft.Management.Infrastructure.CimInstance#ROOT/Microsoft/Windows/Storage/MSFT_iSCSITarget'
                NodeAddress = $n; IsConnected = [bool]($s.Iscsi.Sessions | Where-Object { $_.TargetNodeAddress -eq $n })
            }
        }
    }
}

function Update-IscsiTarget {
    [CmdletBinding()] param([Parameter(ValueFromPipeline)][object[]]$IscsiTargetPortal, [string]$NodeAddress)
    begin { $keys = @() }
    process { foreach ($p in @($IscsiTargetPortal)) { if ($p) { $keys += '{0}:{1}' -f $p.TargetPortalAddress, $p.TargetPortalPortNumber } } }
    end {
        Use-StandInState -Write {
            param($s)
            foreach ($p in @($s.Iscsi.Portals)) {
                if ($keys -and $keys -notcontains ('{0}:{1}' -f $p.TargetPortalAddress, $p.TargetPortalPortNumber)) { continue }
                try { Update-StandInPortalTargets $s $p } catch { Write-Error $_.Exception.Message }
            }
        } | Out-Null
    }
}

function Connect-IscsiTarget {
    [CmdletBinding()] param([Parameter(Mandatory, ValueFromPipelineByPropertyName)][string]$NodeAddress, [Nullable[bool]]$IsPersistent, [string]$TargetPortalAddress, [uint16]$TargetPortalPortNumber, [string]$AuthenticationType)
    process {
        try {
            $sess = Use-StandInState -Write {
                param($s)
                $t = $s.Iscsi.Targets | Where-Object { $_.NodeAddress -eq $NodeAddress } | Select-Object -First 1
                if (-not $t) { throw "The target name '$NodeAddress' was not found: no target portal reports it." }
                if ($s.Iscsi.Sessions | Where-Object { $_.TargetNodeAddress -eq $NodeAddress }) { throw "The target has already been logged in via an iSCSI session." }
                $addr, $port = $t.Portal -split ':(?=\d+$)'
                Invoke-StandInIscsiLogin $addr ([int]$port) $NodeAddress $s.Host.InitiatorName | Out-Null
                $sid = '{0:x16}-{1:x16}' -f (Get-Random -Minimum 0x10000000 -Maximum 0x7fffffff), (Get-Random -Minimum 0x10000000 -Maximum 0x7fffffff)
                $sess = [ordered]@{ SessionIdentifier = $sid; TargetNodeAddress = $NodeAddress; IsPersistent = [bool]$IsPersistent; Portal = $t.Portal; InitiatorNodeAddress = $s.Host.InitiatorName }
                $s.Iscsi.Sessions += , $sess
                $num = (@($s.Disks | ForEach-Object { $_.Number }) + -1 | Measure-Object -Maximum).Maximum + 1
                $s.Disks += , [ordered]@{ Number = $num; Guid = '{' + [guid]::NewGuid() + '}'; Location = ('Integrated : Adapter 1 : Port 0 : Target {0} : LUN 0' -f $s.Iscsi.Sessions.Count)
                    BusType = 'iSCSI'; FriendlyName = 'iSCSI Disk'; Model = 'iSCSI Disk'; IsOffline = $true; IsReadOnly = $false; IsSystem = $false; VhdPath = $null; SessionIdentifier = $sid; Partitions = @()
                }
                $sess
            }
            ConvertTo-StandInSession $sess
        }
        catch { Write-Error $_.Exception.Message }
    }
}

function ConvertTo-StandInSession($S) {
    [pscustomobject]@{ PSTypeName = 'Microsoft.Management.Infrastructure.CimInstance#ROOT/Microsoft/Windows/Storage/MSFT_iSCSISession'
        SessionIdentifier = $S.SessionIdentifier; TargetNodeAddress = $S.TargetNodeAddress; InitiatorNodeAddress = $S.InitiatorNodeAddress; IsConnected = $true
        IsPersistent = [bool]$S.IsPersistent; IsDiscovered = $true; NumberOfConnections = 1; AuthenticationType = 'NONE'; TargetSideIdentifier = $S.SessionIdentifier.Split('-')[1]
    }
}

function Get-IscsiSession {
    [CmdletBinding()] param([Parameter(ValueFromPipeline)][object[]]$Disk, [string[]]$SessionIdentifier)
    begin { $s = Get-StandInState; $ids = @(); $byDisk = $false }
    process { foreach ($d in @($Disk)) { if ($d) { $byDisk = $true; $n = [int]$d.Number; $ids += @($s.Disks | Where-Object { $_.Number -eq $n } | ForEach-Object { $_.SessionIdentifier }) } } }
    end {
        $s.Iscsi.Sessions | Where-Object { (-not $byDisk -or $ids -contains $_.SessionIdentifier) -and (-not $SessionIdentifier -or $SessionIdentifier -contains $_.SessionIdentifier) } | ForEach-Object { ConvertTo-StandInSession $_ }
    }
}

function Disconnect-IscsiTarget {
    [CmdletBinding(SupportsShouldProcess)] param([Parameter(ValueFromPipelineByPropertyName)][string[]]$NodeAddress, [string[]]$SessionIdentifier)
    process {
        $gone = Use-StandInState -Write {
            param($s)
            $hit = @($s.Iscsi.Sessions | Where-Object { ($NodeAddress -and $NodeAddress -contains $_.TargetNodeAddress) -or ($SessionIdentifier -and $SessionIdentifier -contains $_.SessionIdentifier) })
            if ($hit.Count -eq 0) { Write-Error "No connected iSCSI session for '$NodeAddress$SessionIdentifier'." }
            $s.Iscsi.Sessions = @($s.Iscsi.Sessions | Where-Object { $hit.SessionIdentifier -notcontains $_.SessionIdentifier })
            , @($s.Disks | Where-Object { $_.SessionIdentifier -and $hit.SessionIdentifier -contains $_.SessionIdentifier } | ForEach-Object { $_.Number })
        }
        foreach ($n in $gone) { Remove-StandInDisk $n }
    }
}

function Unregister-IscsiSession {
    [CmdletBinding()] param([Parameter(Mandatory, ValueFromPipelineByPropertyName)][string[]]$SessionIdentifier)
    process { Use-StandInState -Write { param($s) foreach ($x in $s.Iscsi.Sessions) { if ($SessionIdentifier -contains $x.SessionIdentifier) { $x.IsPersistent = $false } } } | Out-Null }
}

#endregion

#region file commands the code runs by their Windows names

Set-Alias -Name ls -Value Get-ChildItem
Set-Alias -Name rm -Value Remove-Item
Set-Alias -Name RD -Value Remove-Item
# MD / mkdir: Windows PowerShell's mkdir function (on Linux the name would reach /usr/bin/mkdir).
function mkdir {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0, ValueFromPipelineByPropertyName)][string[]]$Path, [switch]$Force)
    process { New-Item -ItemType Directory -Path $Path -Force:$Force }
}

# icacls: grants are kept next to the file's state entry; the file must exist.
function icacls {
    $target = $args[0]
    if (-not (Test-Path -LiteralPath $target)) { Write-Error "${target}: The system cannot find the file specified."; return }
    for ($i = 1; $i -lt $args.Count - 1; $i++) {
        if ($args[$i] -eq '/grant') { $g = $args[$i + 1]; Use-StandInState -Write { param($s) if (-not $s.Contains('Acl')) { $s.Acl = @{} }; $s.Acl[$target] = @($s.Acl[$target]) + $g | Where-Object { $_ } } | Out-Null }
    }
    "processed file: $target"
    'Successfully processed 1 files; Failed processing 0 files'
}

#endregion

#region WMI

function Get-StandInMemoryBytes {
    $line = Get-Content /proc/meminfo -ErrorAction SilentlyContinue | Where-Object { $_ -like 'MemTotal:*' }
    if ($line) { return [uint64](($line -split '\s+')[1]) * 1024 }
    return [uint64]0
}

function ConvertTo-StandInWmiKey($v) { if ($v -is [string]) { '"' + $v.Replace('\', '\\').Replace('"', '\"') + '"' } else { [string]$v } }

function New-StandInWmiRow([string]$Ns, [string]$Server, [string]$Class, [string[]]$Keys, $Props) {
    $rel = $Class
    if ($Keys) { $rel += '.' + (($Keys | ForEach-Object { $_ + '=' + (ConvertTo-StandInWmiKey $Props[$_]) }) -join ',') }
    $o = [ordered]@{ __CLASS = $Class; __NAMESPACE = $Ns; __SERVER = $Server; __GENUS = 2; __RELPATH = $rel; __PATH = '\\' + $Server + '\' + $Ns + ':' + $rel }
    foreach ($k in $Props.Keys) { $o[$k] = $Props[$k] }
    [pscustomobject]$o
}

function ConvertTo-StandInNamespace([string]$Namespace) {
    $n = $Namespace -replace '/', '\'
    if ($n -match '^\\\\[^\\]+\\(.*)$') { $n = $Matches[1] }
    $n.Trim('\').ToLower()
}

# Every instance of a namespace with its associations, built from the host state.
function Get-StandInWmiModel([string]$Namespace) {
    $ns = ConvertTo-StandInNamespace $Namespace
    $s = Get-StandInState
    $srv = $s.Host.ComputerName
    $objs = New-Object System.Collections.Generic.List[object]
    $links = New-Object System.Collections.Generic.List[object]
    $row = { param($c, $k, $p) $o = New-StandInWmiRow $ns $srv $c $k $p; $objs.Add($o); $o }
    $link = {
        param($assoc, $a, $aRole, $b, $bRole)
        $links.Add(@{ Assoc = $assoc; A = $a; ARole = $aRole; B = $b; BRole = $bRole })
        & $row $assoc @($aRole, $bRole) ([ordered]@{ $aRole = $a.__RELPATH; $bRole = $b.__RELPATH }) | Out-Null
    }
    $enabled = @{ Running = 2; Off = 3; Saved = 6; Paused = 9 }
    switch ($ns) {
        'root\virtualization\v2' {
            $hostCs = & $row 'Msvm_ComputerSystem' @('CreationClassName', 'Name') ([ordered]@{ CreationClassName = 'Msvm_ComputerSystem'; Name = $srv; ElementName = $srv
                    Caption = 'Hosting Computer System'; Description = 'Microsoft Hosting Computer System'; EnabledState = [uint16]2; HealthState = [uint16]5; Status = 'OK'; OperationalStatus = @([uint16]2)
                })
            foreach ($def in 'Default', 'Minimum', 'Maximum', 'Increment') {
                $lim = switch ($def) { 'Maximum' { [uint64]((Get-StandInMemoryBytes) / 1MB) } 'Minimum' { [uint64]32 } 'Increment' { [uint64]2 } default { [uint64]1048576 } }
                & $row 'Msvm_MemorySettingData' @('InstanceID') ([ordered]@{ InstanceID = "Microsoft:Definition\4E3F4F3A-7E5C-4B6B-9E1D-2F6A6B1C8E0A\$def"; ElementName = $def; VirtualQuantity = [uint64]512; Limit = $lim; Reservation = [uint64]0; ResourceType = [uint16]4 }) | Out-Null
                & $row 'Msvm_ProcessorSettingData' @('InstanceID') ([ordered]@{ InstanceID = "Microsoft:Definition\B637F347-6A0E-4DEC-AF52-BD70CB80A21D\$def"; ElementName = $def; VirtualQuantity = [uint64]1
                        MaxNumaNodesPerSocket = [uint64]1; MaxProcessorsPerNumaNode = [uint64]$(if ($def -eq 'Minimum') { 1 } else { [Environment]::ProcessorCount }); ResourceType = [uint16]3
                    }) | Out-Null
            }
            foreach ($v in $s.Vms) {
                $id = $v.Id.ToUpper()
                $cs = & $row 'Msvm_ComputerSystem' @('CreationClassName', 'Name') ([ordered]@{ CreationClassName = 'Msvm_ComputerSystem'; Name = $id; ElementName = $v.Name
                        Caption = 'Virtual Machine'; Description = 'Microsoft Virtual Machine'; EnabledState = [uint16]$enabled[$v.State]; HealthState = [uint16]5; Status = 'OK'; OperationalStatus = @([uint16]2)
                        InstallDate = ([datetime]$v.CreationTime).ToString('yyyyMMddHHmmss.ffffff+000')
                    })
                $vssd = & $row 'Msvm_VirtualSystemSettingData' @('InstanceID') ([ordered]@{ InstanceID = "Microsoft:$id"; ElementName = $v.Name; VirtualSystemIdentifier = $id
                        VirtualSystemType = 'Microsoft:Hyper-V:System:Realized'; VirtualSystemSubType = "Microsoft:Hyper-V:SubType:$($v.Generation)"; Version = $v.Version
                        ConfigurationDataRoot = $v.ConfigurationLocation; SnapshotDataRoot = $v.SnapshotFileLocation; Notes = @($v.Notes); SecureBootEnabled = [bool]$v.SecureBoot
                        Parent = $(if ($v.ParentSnapshotId) { 'Msvm_VirtualSystemSettingData.InstanceID="Microsoft:' + $v.ParentSnapshotId.ToUpper() + '"' } else { $null })
                    })
                & $link 'Msvm_SettingsDefineState' $cs 'ManagedElement' $vssd 'SettingData'
                & $link 'Msvm_ElementSettingData' $cs 'ManagedElement' $vssd 'SettingData'
                foreach ($sn in $v.Snapshots) {
                    $snsd = & $row 'Msvm_VirtualSystemSettingData' @('InstanceID') ([ordered]@{ InstanceID = 'Microsoft:' + $sn.Id.ToUpper(); ElementName = $sn.Name; VirtualSystemIdentifier = $id
                            VirtualSystemType = 'Microsoft:Hyper-V:Snapshot:Realized'; VirtualSystemSubType = "Microsoft:Hyper-V:SubType:$($v.Generation)"; CreationTime = ([datetime]$sn.CreationTime).ToString('yyyyMMddHHmmss.ffffff+000')
                            ConfigurationDataRoot = $v.ConfigurationLocation; SnapshotDataRoot = $v.SnapshotFileLocation
                            Parent = $(if ($sn.ParentSnapshotId) { 'Msvm_VirtualSystemSettingData.InstanceID="Microsoft:' + $sn.ParentSnapshotId.ToUpper() + '"' } else { $null })
                        })
                    & $link 'Msvm_SnapshotOfVirtualSystem' $cs 'Antecedent' $snsd 'Dependent'
                    & $link 'Msvm_ElementSettingData' $cs 'ManagedElement' $snsd 'SettingData'
                }
                $mem = & $row 'Msvm_MemorySettingData' @('InstanceID') ([ordered]@{ InstanceID = "Microsoft:$id\4764334D-E001-4176-82EE-5594EC9B530E"; ElementName = 'Memory'; ResourceType = [uint16]4
                        VirtualQuantity = [uint64]($v.MemoryStartup / 1MB); Limit = [uint64]($v.MemoryMaximum / 1MB); Reservation = [uint64]($v.MemoryMinimum / 1MB); DynamicMemoryEnabled = [bool]$v.DynamicMemoryEnabled
                    })
                & $link 'Msvm_VirtualSystemSettingDataComponent' $vssd 'GroupComponent' $mem 'PartComponent'
                $cpu = & $row 'Msvm_ProcessorSettingData' @('InstanceID') ([ordered]@{ InstanceID = "Microsoft:$id\B637F346-6A0E-4DEC-AF52-BD70CB80A21D\0"; ElementName = 'Processor'; ResourceType = [uint16]3
                        VirtualQuantity = [uint64]$v.ProcessorCount; Limit = [uint64]100000; Reservation = [uint64]0; Weight = [uint32]100
                    })
                & $link 'Msvm_VirtualSystemSettingDataComponent' $vssd 'GroupComponent' $cpu 'PartComponent'
                foreach ($n in $v.NetworkAdapters) {
                    $port = & $row 'Msvm_SyntheticEthernetPortSettingData' @('InstanceID') ([ordered]@{ InstanceID = "Microsoft:$id\$($n.Id)"; ElementName = $n.Name; Address = $n.MacAddress; StaticMacAddress = $false; ResourceType = [uint16]10 })
                    & $link 'Msvm_VirtualSystemSettingDataComponent' $vssd 'GroupComponent' $port 'PartComponent'
                    $gnc = & $row 'Msvm_GuestNetworkAdapterConfiguration' @('InstanceID') ([ordered]@{ InstanceID = "Microsoft:GuestNetwork\$id\$($n.Id)"
                            IPAddresses = $(if ($v.State -eq 'Running' -and @($n.IPAddresses).Count) { , [string[]]@($n.IPAddresses) } else { $null }); DHCPEnabled = $true; ProtocolIFType = [uint16]4096
                        })
                    & $link 'Msvm_SettingDataComponent' $port 'GroupComponent' $gnc 'PartComponent'
                }
                $ctrl = @{}
                $types = @(if ($v.Generation -eq 1) { 'IDE0', 'IDE1' }) + @(for ($i = 0; $i -lt [int]$v.ScsiControllers; $i++) { "SCSI$i" })
                foreach ($t in $types) {
                    $isIde = $t.StartsWith('IDE'); $num = [int]$t.Substring($(if ($isIde) { 3 } else { 4 }))
                    $c = & $row 'Msvm_ResourceAllocationSettingData' @('InstanceID') ([ordered]@{ InstanceID = "Microsoft:$id\Controller $t"; ElementName = $(if ($isIde) { "IDE Controller $num" } else { 'SCSI Controller' })
                            ResourceType = [uint16]$(if ($isIde) { 5 } else { 6 }); ResourceSubType = $(if ($isIde) { 'Microsoft:Hyper-V:Emulated IDE Controller' } else { 'Microsoft:Hyper-V:Synthetic SCSI Controller' })
                            Address = [string]$num; AddressOnParent = $null; Parent = $null
                        })
                    $ctrl[$t] = $c
                    & $link 'Msvm_VirtualSystemSettingDataComponent' $vssd 'GroupComponent' $c 'PartComponent'
                }
                foreach ($d in $v.HardDrives) {
                    $t = $d.ControllerType + $d.ControllerNumber
                    $drv = & $row 'Msvm_ResourceAllocationSettingData' @('InstanceID') ([ordered]@{ InstanceID = "Microsoft:$id\Controller $t\Drive $($d.ControllerLocation)"; ElementName = 'Hard Drive'
                            ResourceType = [uint16]17; ResourceSubType = 'Microsoft:Hyper-V:Synthetic Disk Drive'; AddressOnParent = [string]$d.ControllerLocation; Address = $null; Parent = $ctrl[$t].__PATH
                        })
                    & $link 'Msvm_VirtualSystemSettingDataComponent' $vssd 'GroupComponent' $drv 'PartComponent'
                    $sasd = & $row 'Msvm_StorageAllocationSettingData' @('InstanceID') ([ordered]@{ InstanceID = "Microsoft:$id\Controller $t\Drive $($d.ControllerLocation)\Disk"; ElementName = 'Hard Disk Image'
                            ResourceType = [uint16]31; ResourceSubType = 'Microsoft:Hyper-V:Virtual Hard Disk'; HostResource = [string[]]@($d.Path); Address = $null; AddressOnParent = $null; Parent = $drv.__PATH
                        })
                    & $link 'Msvm_VirtualSystemSettingDataComponent' $vssd 'GroupComponent' $sasd 'PartComponent'
                }
                & $row 'Msvm_SummaryInformation' @('CreationClassName', 'Name') ([ordered]@{ CreationClassName = 'Msvm_SummaryInformation'; Name = $id; ElementName = $v.Name; InstanceID = "Microsoft:$id"
                        EnabledState = [uint16]$enabled[$v.State]; NumberOfProcessors = [uint16]$v.ProcessorCount; MemoryUsage = [uint64]$(if ($v.State -eq 'Running') { $v.MemoryStartup / 1MB } else { 0 })
                        GuestOperatingSystem = $(if ($v.State -eq 'Running') { $v.GuestOperatingSystem } else { $null }); HealthState = [uint16]5; Notes = $v.Notes
                        CreationTime = ([datetime]$v.CreationTime).ToString('yyyyMMddHHmmss.ffffff+000'); Snapshots = @($v.Snapshots).Count
                    }) | Out-Null
            }
            foreach ($sw in $s.Switches) {
                $swo = & $row 'Msvm_VirtualEthernetSwitch' @('CreationClassName', 'Name') ([ordered]@{ CreationClassName = 'Msvm_VirtualEthernetSwitch'; Name = $sw.Id.ToUpper(); ElementName = $sw.Name; EnabledState = [uint16]2 })
                $sws = & $row 'Msvm_VirtualEthernetSwitchSettingData' @('InstanceID') ([ordered]@{ InstanceID = 'Microsoft:' + $sw.Id.ToUpper(); ElementName = $sw.Name; VirtualSystemIdentifier = $sw.Id.ToUpper() })
                & $link 'Msvm_SettingsDefineState' $swo 'ManagedElement' $sws 'SettingData'
            }
        }
        'root\cimv2' {
            $mem = Get-StandInMemoryBytes
            & $row 'Win32_OperatingSystem' @('Name') ([ordered]@{ Name = $s.Host.OSCaption + '|C:\Windows|\Device\Harddisk0\Partition2'; Caption = $s.Host.OSCaption; Version = $s.Host.OSVersion
                    CSName = $srv; OSArchitecture = '64-bit'; TotalVisibleMemorySize = [uint64]($mem / 1KB); FreePhysicalMemory = [uint64]0; SystemDrive = 'C:'; WindowsDirectory = 'C:\Windows'
                }) | Out-Null
            & $row 'Win32_ComputerSystem' @('Name') ([ordered]@{ Name = $srv; Domain = $s.Host.Domain; NumberOfLogicalProcessors = [uint32][Environment]::ProcessorCount; NumberOfProcessors = [uint32]1
                    TotalPhysicalMemory = [uint64]$mem; Manufacturer = 'Stand-in'; Model = 'Stand-in Hyper-V host'; PartOfDomain = ($s.Host.Domain -ne 'WORKGROUP')
                }) | Out-Null
            & $row 'Win32_ComputerSystemProduct' @('IdentifyingNumber', 'Name', 'Version') ([ordered]@{ IdentifyingNumber = $srv; Name = 'Stand-in Hyper-V host'; Version = '1'; UUID = $s.Host.Uuid; Vendor = 'Stand-in' }) | Out-Null
            foreach ($d in $s.Disks) {
                $dd = & $row 'Win32_DiskDrive' @('DeviceID') ([ordered]@{ DeviceID = '\\.\PHYSICALDRIVE' + $d.Number; Index = [uint32]$d.Number; Model = $d.Model; Caption = $d.FriendlyName
                        InterfaceType = $(switch ($d.BusType) { 'iSCSI' { 'SCSI' } 'File Backed Virtual Disk' { 'SCSI' } default { 'IDE' } }); MediaType = 'Fixed hard disk media'
                        Size = [uint64]((ConvertTo-StandInDisk $d $s).Size); Partitions = [uint32]$d.Partitions.Count; Status = $(if ($d.IsOffline) { 'Offline' } else { 'OK' })
                    })
                $i = 0
                foreach ($p in $d.Partitions) {
                    $dp = & $row 'Win32_DiskPartition' @('DeviceID') ([ordered]@{ DeviceID = "Disk #$($d.Number), Partition #$i"; DiskIndex = [uint32]$d.Number; Index = [uint32]$i; Size = [uint64](Get-StandInPartitionSize $p); Type = 'GPT: Basic Data' })
                    & $link 'Win32_DiskDriveToDiskPartition' $dd 'Antecedent' $dp 'Dependent'
                    if ($p.DriveLetter -and -not $d.IsOffline) {
                        $di = if ($p.Root -and (Test-Path -LiteralPath $p.Root)) { New-Object IO.DriveInfo $p.Root } else { $null }
                        $ld = & $row 'Win32_LogicalDisk' @('DeviceID') ([ordered]@{ DeviceID = $p.DriveLetter + ':'; DriveType = [uint32]3; MediaType = [uint32]12; FileSystem = 'NTFS'
                                VolumeName = $p.VolumeName; Size = [uint64]$(if ($di) { $di.TotalSize } else { 0 }); FreeSpace = [uint64]$(if ($di) { $di.AvailableFreeSpace } else { 0 })
                            })
                        & $link 'Win32_LogicalDiskToPartition' $dp 'Antecedent' $ld 'Dependent'
                    }
                    $i++
                }
            }
            foreach ($k in $s.Services.Keys) {
                & $row 'Win32_Service' @('Name') ([ordered]@{ Name = $k; DisplayName = $k; State = $s.Services[$k]; Started = ($s.Services[$k] -eq 'Running'); StartMode = 'Auto'; Status = 'OK' }) | Out-Null
            }
            foreach ($sh in $s.Shares) { & $row 'Win32_Share' @('Name') ([ordered]@{ Name = $sh.Name; Path = $sh.Path; Description = $sh.Description; Type = [uint32]$sh.Type; Status = 'OK' }) | Out-Null }
            foreach ($f in $s.Host.Features) { & $row 'Win32_ServerFeature' @('ID') ([ordered]@{ ID = [uint32]20; Name = $f; ParentID = [uint32]0 }) | Out-Null }
            foreach ($pr in Get-Process) {
                & $row 'Win32_Process' @('Handle') ([ordered]@{ Handle = [string]$pr.Id; ProcessId = [uint32]$pr.Id; Name = $pr.ProcessName; ExecutablePath = $pr.Path; CommandLine = $pr.CommandLine }) | Out-Null
            }
        }
        'root\virtualization' { }
        'root\default' { }
        default { throw "Invalid namespace '$Namespace'." }
    }
    @{ Objects = $objs; Links = $links; State = $s }
}

# Class and key values of an object path ("\\srv\ns:Class.K=\"v\",K2='w'" or a bare class name).
function ConvertFrom-StandInWmiPath([string]$Path) {
    $p = $Path
    if ($p -match '^\\\\[^\\]+\\[^:]*:(.*)$') { $p = $Matches[1] }
    elseif ($p -match '^[A-Za-z0-9_\\]+:(.*)$' -and $p -notmatch '^[A-Za-z0-9_]+\.') { $p = $Matches[1] }
    $dot = $p.IndexOf('.')
    if ($dot -lt 0) { $eq = $p.IndexOf('='); if ($eq -lt 0) { return @{ Class = $p.Trim(); Keys = @{} } } }
    $cls = $p.Substring(0, $dot)
    $keys = @{}
    foreach ($m in [regex]::Matches($p.Substring($dot + 1), '\s*([A-Za-z0-9_]+)\s*=\s*(?:"((?:[^"\\]|\\.)*)"|''((?:[^''\\]|\\.)*)''|([^,]+))\s*,?')) {
        $v = if ($m.Groups[2].Success) { $m.Groups[2].Value } elseif ($m.Groups[3].Success) { $m.Groups[3].Value } else { $m.Groups[4].Value }
        $keys[$m.Groups[1].Value] = [regex]::Replace($v, '\\(.)', '$1')
    }
    @{ Class = $cls.Trim(); Keys = $keys }
}

function Find-StandInWmiRow($Model, [string]$Path) {
    $ref = ConvertFrom-StandInWmiPath $Path
    foreach ($o in $Model.Objects) {
        if ($o.__CLASS -ne $ref.Class) { continue }
        $ok = $ref.Keys.Count -gt 0
        foreach ($k in $ref.Keys.Keys) { if ([string]$o.$k -ne $ref.Keys[$k]) { $ok = $false; break } }
        if ($ok) { return $o }
    }
    return $null
}

function Get-StandInWmiObject {
    [CmdletBinding()] param([Parameter(Mandatory)][string]$Namespace, [Parameter(Mandatory)][string]$ClassName)
    $m = Get-StandInWmiModel $Namespace
    $m.Objects | Where-Object { $_.__CLASS -eq $ClassName }
}

function Get-StandInWmiRelated {
    [CmdletBinding()] param([Parameter(Mandatory)][string]$Namespace, [Parameter(Mandatory)][string]$Path, [string]$ResultClass, [string]$AssociationClass)
    $m = Get-StandInWmiModel $Namespace
    $self = Find-StandInWmiRow $m $Path
    if (-not $self) { throw "Not found: the object '$Path' does not exist." }
    $seen = @{}
    foreach ($l in $m.Links) {
        if ($AssociationClass -and $l.Assoc -ne $AssociationClass) { continue }
        $other = if ($l.A.__PATH -eq $self.__PATH) { $l.B } elseif ($l.B.__PATH -eq $self.__PATH) { $l.A } else { $null }
        if (-not $other -or ($ResultClass -and $other.__CLASS -ne $ResultClass) -or $seen.Contains($other.__PATH)) { continue }
        $seen[$other.__PATH] = $true
        $other
    }
}

function Invoke-StandInWmiMethod {
    [CmdletBinding()] param([Parameter(Mandatory)][string]$Namespace, [Parameter(Mandatory)][string]$Path, [Parameter(Mandatory)][string]$Method, [hashtable]$Arguments = @{})
    $ref = ConvertFrom-StandInWmiPath $Path
    $ns = ConvertTo-StandInNamespace $Namespace
    switch ("$($ref.Class).$Method") {
        { $_ -in 'Win32_Service.StartService', 'Win32_Service.StopService' } {
            $name = $ref.Keys['Name']
            $rv = Use-StandInState -Write {
                param($s)
                $k = @($s.Services.Keys) | Where-Object { $_ -eq $name } | Select-Object -First 1
                if (-not $k) { return 5 }
                $to = if ($Method -eq 'StartService') { 'Running' } else { 'Stopped' }
                if ($s.Services[$k] -eq $to) { return $(if ($to -eq 'Running') { 10 } else { 5 }) }
                $s.Services[$k] = $to; 0
            }
            return [pscustomobject]@{ ReturnValue = [uint32]$rv }
        }
        'Win32_Share.Create' {
            $rv = Use-StandInState -Write {
                param($s)
                if (-not $Arguments.Path -or -not (Test-Path -LiteralPath $Arguments.Path -PathType Container)) { return 21 }
                if ($s.Shares | Where-Object { $_.Name -eq $Arguments.Name }) { return 22 }
                $s.Shares += , [ordered]@{ Name = $Arguments.Name; Path = $Arguments.Path; Description = $Arguments.Description; Type = [int]$Arguments.Type; Access = $Arguments.Access }
                0
            }
            return [pscustomobject]@{ ReturnValue = [uint32]$rv }
        }
        'Win32_Share.Delete' {
            $name = $ref.Keys['Name']
            $rv = Use-StandInState -Write { param($s) $n = @($s.Shares).Count; $s.Shares = @($s.Shares | Where-Object { $_.Name -ne $name }); if (@($s.Shares).Count -eq $n) { 25 } else { 0 } }
            return [pscustomobject]@{ ReturnValue = [uint32]$rv }
        }
        'Win32_Process.Create' {
            $line = [string]$Arguments.CommandLine
            $exe = if ($line -match '^\s*"([^"]+)"\s*(.*)$') { $Matches[1]; $rest = $Matches[2] } else { ($line.Trim() -split '\s+', 2)[0]; $rest = (($line.Trim() -split '\s+', 2) + '')[1] }
            $cmd = Get-Command $exe -CommandType Application -ErrorAction SilentlyContinue | Select-Object -First 1
            if (-not $cmd) { return [pscustomobject]@{ ReturnValue = [uint32]9; ProcessId = $null } }
            $spArgs = @{ FilePath = $cmd.Source; PassThru = $true }
            if ($rest) { $spArgs.ArgumentList = $rest }
            if ($Arguments.CurrentDirectory) { $spArgs.WorkingDirectory = $Arguments.CurrentDirectory }
            $pr = Start-Process @spArgs
            return [pscustomobject]@{ ReturnValue = [uint32]0; ProcessId = [uint32]$pr.Id }
        }
        default { throw "Invalid method: $Method of $($ref.Class) in $ns." }
    }
}

function Set-StandInWmiObject {
    [CmdletBinding()] param([Parameter(Mandatory)][string]$Namespace, [Parameter(Mandatory)][string]$Path, [Parameter(Mandatory)][hashtable]$Properties)
    $ref = ConvertFrom-StandInWmiPath $Path
    $iid = [string]$ref.Keys['InstanceID']
    $vmId = if ($iid -match '^Microsoft:([0-9A-Fa-f-]{36})') { $Matches[1].ToLower() } else { $null }
    switch ($ref.Class) {
        'Msvm_VirtualSystemSettingData' { Update-StandInVm $vmId $null $null { param($r) if ($Properties.ElementName) { $r.Name = $Properties.ElementName }; if ($Properties.Contains('Notes')) { $r.Notes = (@($Properties.Notes) -join "`n") } } }
        'Msvm_ProcessorSettingData' { Update-StandInVm $vmId $null $null { param($r) if ($Properties.VirtualQuantity) { $r.ProcessorCount = [long]$Properties.VirtualQuantity } } }
        'Msvm_MemorySettingData' { Update-StandInVm $vmId $null $null { param($r) if ($Properties.VirtualQuantity) { $r.MemoryStartup = [long]$Properties.VirtualQuantity * 1MB }; if ($Properties.Limit) { $r.MemoryMaximum = [long]$Properties.Limit * 1MB } } }
        default { throw "The properties of $($ref.Class) cannot be changed." }
    }
}

#endregion

Export-ModuleMember -Function * -Alias *
