# Test stand-in for the Hyper-V module's WMI functions: two VMs, one settings object, one method.
$p = '\\HOST\root\virtualization\v2:'
$script:objs = @(
    [pscustomobject]@{ __CLASS = 'Msvm_ComputerSystem'; __PATH = $p + 'Msvm_ComputerSystem.Name="A1"'; __RELPATH = 'Msvm_ComputerSystem.Name="A1"'; Name = 'A1'; ElementName = 'vm one'; EnabledState = [uint16]2 }
    [pscustomobject]@{ __CLASS = 'Msvm_ComputerSystem'; __PATH = $p + 'Msvm_ComputerSystem.Name="B2"'; __RELPATH = 'Msvm_ComputerSystem.Name="B2"'; Name = 'B2'; ElementName = 'vm two'; EnabledState = [uint16]3 }
    [pscustomobject]@{ __CLASS = 'Msvm_VirtualSystemSettingData'; __PATH = $p + 'Msvm_VirtualSystemSettingData.InstanceID="Microsoft:A1"'; __RELPATH = 'Msvm_VirtualSystemSettingData.InstanceID="Microsoft:A1"'; InstanceID = 'Microsoft:A1'; Owner = 'A1' }
)
function Get-StandInWmiObject($Namespace, $ClassName) { $script:objs | Where-Object { $_.__CLASS -eq $ClassName } }
function Get-StandInWmiRelated($Namespace, $Path, $ResultClass, $AssociationClass) {
    $src = $script:objs | Where-Object { $_.__PATH -eq $Path }
    $script:objs | Where-Object { $_.__CLASS -eq $ResultClass -and (($src.Name -and $_.Owner -eq $src.Name) -or ($src.Owner -and $_.Name -eq $src.Owner)) }
}
function Invoke-StandInWmiMethod($Namespace, $Path, $Method, $Arguments) {
    if ($Method -ne 'Create') { Write-Error "Method $Method not found"; return }
    [pscustomobject]@{ ReturnValue = 0; ProcessId = [uint32]42; CommandLine = $Arguments.CommandLine; Target = $Path }
}
