/*
 * Wraps System.Management calls for a Hyper-V host. Static members query the local
 * root\virtualization\v2 and root\cimv2 namespaces for virtual machine disks, active settings and
 * host CPU and memory headroom. Instance members take a ManagementScope and either read VM lists,
 * VM state, logical disks, OS and service data, or start processes on the target through
 * Win32_Process.Create to make folders, map drives, manage users and groups and enable remoting.
 * WmiQuery, GetClass and GetServiceObject check whether the scope's server is the string
 * "localhost" to choose between a plain local call and an explicit Connect on the scope. Many
 * methods report failure through codes, tuples or strings, while others such as WmiQuery,
 * GetTargetComputer and WinRMConfig let exceptions reach the caller.
 */
using System.Management;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using WELBELOR.HyperV.API;
using WELBELOR.HyperV.Common;

namespace WELBELOR.HyperV.API
{
    /// <summary>
    /// Static members can be called directly. Instance members are reached through the Instance
    /// singleton because the constructor is private. Every caller shares the namespace constants
    /// and the EscapeWql, GetHiveValue and ContainsQuote helpers.
    /// </summary>
    public class WmiHelper
    {
        /// <summary>
        /// Looks up the Msvm_ComputerSystem whose Name equals vmId and picks its current settings
        /// object with FindCurrentVirtualSystemSetting. It then walks the storage allocation
        /// objects related to that setting, keeps only those IsVirtualHardDisk accepts, and builds
        /// one PSHardDiskDrive per disk, which SetControllerInfo completes. Any exception,
        /// including a VM that does not exist, becomes ErrorResult carrying only the exception
        /// message.
        /// </summary>
        public static PSResult<PSHardDiskDrive> GetVMDiskInfoComplete(string vmId)
        {
            var diskList = new List<PSHardDiskDrive>();

            try
            {
                // A scope built from a bare namespace path with no server part addresses the local
                // machine, so this method can only inspect VMs on the host it runs on.
                var scope = new ManagementScope(NAMESPACE_HYPER_V2);
                // vmId goes through EscapeWql so that a quote or backslash inside it cannot end
                // the single-quoted WQL literal early.
                var query = new ObjectQuery($"SELECT * FROM Msvm_ComputerSystem WHERE Name='{EscapeWql(vmId)}'");

                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    // First() throws InvalidOperationException when no VM has this Name. The catch
                    // below turns that into an ErrorResult. If several objects matched, only the
                    // first would be used.
                    var vm = searcher.Get().Cast<ManagementObject>().First();
                    ManagementObject activeSetting = null;

                    // 检查并获取当前激活的设置
                    activeSetting = FindCurrentVirtualSystemSetting(vm);
              
                    // A null setting comes back when the lookup failed or when the VM has no
                    // setting data at all. Both cases are reported as success with an empty disk
                    // list, not as an error.
                    if (activeSetting == null)
                    {
                        return PSResult<PSHardDiskDrive>.SuccessResult(diskList);
                    }

                    // Calling GetRelated with only a class name follows every association from the
                    // settings object to Msvm_StorageAllocationSettingData instances, so drives of
                    // all controllers are returned together.
                    var storageSettings = activeSetting.GetRelated("Msvm_StorageAllocationSettingData");

                    // Each storage object is refreshed with Get before its properties are read.
                    // Objects that are not virtual hard disks are skipped, so DVD media or other
                    // storage types never reach the list.
                    foreach (ManagementObject storageSetting in storageSettings)
                    {
                        // 确保加载了属性
                        storageSetting.Get();

                        // 只获取存储类型的资源（磁盘）
                        if (!IsVirtualHardDisk(storageSetting))
                            continue;

                        // -1 is the "not found" marker for both controller fields.
                        // ControllerNumber first comes from the object's Address, so "0" gives 0,
                        // while null or "abc" gives -1. ControllerLocation stays -1 until
                        // SetControllerInfo reads AddressOnParent.
                        var diskInfo = new PSHardDiskDrive
                        {
                            Name = storageSetting["ElementName"]?.ToString(),
                            Path = GetDiskPath(storageSetting),
                            ControllerLocation = -1,
                            ControllerNumber = int.TryParse(storageSetting["Address"]?.ToString(), out int num) ? num : -1
                        };
                        // SetControllerInfo catches its own exceptions, so a failed controller
                        // lookup still adds the disk, keeping whatever fields were set before the
                        // failure.
                        SetControllerInfo(storageSetting, diskInfo);

                        diskList.Add(diskInfo);
                    }

                }

                // The list is returned even when it is empty, for example when the VM has settings
                // but no attached virtual hard disks.
                return PSResult<PSHardDiskDrive>.SuccessResult(diskList);
            }
            catch (Exception ex)
            {
                // Disks gathered before the failure are discarded; the caller only receives the
                // exception message.
                return PSResult<PSHardDiskDrive>.ErrorResult(ex.Message);
            }
        }

        // 设置控制器信息
        private static void SetControllerInfo(ManagementObject storageSetting, PSHardDiskDrive diskInfo)
        {
            // Parent holds a WMI object path string. The method opens that object (the disk's
            // drive) and, for a synthetic disk drive, climbs one more Parent to the controller. It
            // sets ControllerType from the resulting ResourceSubType and ControllerLocation from
            // the drive's AddressOnParent, and only fills ControllerNumber when the caller could
            // not parse Address. With no Parent, diskInfo is left exactly as the caller built it.
            try
            {
                if (storageSetting["Parent"] != null)
                {
                    string parentPath = storageSetting["Parent"].ToString();
                    // The object is bound from the path string alone and disposed at the end of
                    // the block. Get must run before any property read, or the indexer would see
                    // an unloaded object.
                    using (var parentSetting = new System.Management.ManagementObject(parentPath))
                    {
                        parentSetting.Get();

                        // 获取控制器类型
                        string resourceSubType = parentSetting["ResourceSubType"]?.ToString();
                        // A disk's parent is its drive; the drive's parent is the controller.
                        if (resourceSubType == "Microsoft:Hyper-V:Synthetic Disk Drive" && parentSetting["Parent"] != null)
                        {
                            // Only a "Synthetic Disk Drive" parent that itself has a Parent
                            // triggers this climb. A drive without a Parent keeps its own subtype,
                            // which the switch below maps to IDE.
                            using (var controllerSetting = new System.Management.ManagementObject(parentSetting["Parent"].ToString()))
                            {
                                controllerSetting.Get();
                                resourceSubType = controllerSetting["ResourceSubType"]?.ToString();
                            }
                        }
                        // Example: a drive whose controller reports "Microsoft:Hyper-V:Synthetic
                        // SCSI Controller" ends up with "SCSI". A null subtype, or any string not
                        // listed here, falls to the default branch and also yields "SCSI".
                        switch (resourceSubType)
                        {
                            case "Microsoft:Hyper-V:Synthetic IDE Controller":
                            case "Microsoft:Hyper-V:Emulated IDE Controller":
                            case "Microsoft:Hyper-V:Virtual IDE Controller":
                            case "Microsoft:Hyper-V:Synthetic Disk Drive":  // 添加对IDE磁盘的直接识别
                                diskInfo.ControllerType = "IDE";
                                break;
                            case "Microsoft:Hyper-V:Synthetic SCSI Controller":
                            case "Microsoft:Hyper-V:Virtual SCSI Controller":
                                diskInfo.ControllerType = "SCSI";
                                break;
                            default:
                                diskInfo.ControllerType = "SCSI"; // 默认假设为SCSI
                                break;
                        }

                        // 获取控制器地址 - 可能映射到ControllerLocation
                        int addressOnParent;
                        // AddressOnParent is taken from parentSetting, the disk's direct parent,
                        // even when the subtype above came from the controller one level higher.
                        // Example: "1" gives ControllerLocation 1; a missing or non-numeric value
                        // resets it to -1.
                        diskInfo.ControllerLocation = int.TryParse(parentSetting["AddressOnParent"]?.ToString(), out addressOnParent) ? addressOnParent : -1;

                        // 尝试从控制器实例ID中解析控制器编号
                        if (diskInfo.ControllerNumber == -1) // 如果ControllerNumber未获取到
                        {
                            // This fallback runs only when Address parsing in
                            // GetVMDiskInfoComplete produced -1. The helper returns a digit string
                            // or the sentinel "Unknown", never null.
                            string instanceID = ParseControllerNumberFromInstanceID(parentSetting, storageSetting);
                            if (instanceID != "Unknown")
                            {
                                try
                                {
                                    // The extraction patterns can capture hexadecimal text such as
                                    // "ab", and Convert.ToInt32 throws FormatException for it, or
                                    // OverflowException for very long digit runs. The empty catch
                                    // leaves ControllerNumber at -1 in both cases.
                                    diskInfo.ControllerNumber = Convert.ToInt32(instanceID);
                                }
                                catch
                                {
                                    // 忽略转换错误
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // 记录错误但不中断流程
                Console.WriteLine("设置控制器信息失败: " + ex.Message);
            }
        }
        /// <summary>
        /// Tries the InstanceID of the object passed as controller (the drive object from
        /// SetControllerInfo) first, then the storage setting's own InstanceID. The first result
        /// that is not "Unknown" wins. Null InstanceIDs become empty strings, which
        /// ExtractControllerNumberFromString maps straight to "Unknown".
        /// </summary>
        private static string ParseControllerNumberFromInstanceID(System.Management.ManagementObject controller, System.Management.ManagementObject storageSetting)
        {
            // 尝试从多个可能的属性中提取控制器编号

            // 方法1: 从控制器的InstanceID中解析
            string controllerInstanceID = controller["InstanceID"]?.ToString() ?? "";
            // A hit here returns immediately, so the storage setting's InstanceID is read only
            // when the first source yields nothing.
            string number = ExtractControllerNumberFromString(controllerInstanceID);
            if (number != "Unknown") return number;

            // 方法2: 从存储设置的InstanceID中解析
            string storageInstanceID = storageSetting["InstanceID"]?.ToString() ?? "";
            // The second source is only consulted after the first gave "Unknown", so a match in
            // both keeps the first one.
            number = ExtractControllerNumberFromString(storageInstanceID);
            if (number != "Unknown") return number;

            return "Unknown";
        }
        /// <summary>
        /// Returns the first capture group of the first pattern, in array order, that matches
        /// case-insensitively, or "Unknown". Order matters: "IDE 1 Controller 0" returns "0",
        /// because the Controller pattern is tried before the IDE pattern. Likewise "Host\Ide 3"
        /// matches the IDE pattern and gives "3".
        /// </summary>
        private static string ExtractControllerNumberFromString(string input)
        {
            if (string.IsNullOrEmpty(input)) return "Unknown";

            // 尝试匹配常见的编号模式
            string[] patterns = {
        @"Controller\s*(\d+)",      // "Controller 0"
        @"Ctrl\s*(\d+)",            // "Ctrl 0"
        @"(\d+)\s*Controller",      // "0 Controller"
        @"IDE\s*(\d+)",             // "IDE 0"
        @"SCSI\s*(\d+)",            // "SCSI 0"
        @"\\([0-9a-fA-F]+)\\([0-9a-fA-F]+)",  // GUID格式: {GUID}\{ControllerGUID}
        @"DataRoot\\([0-9]+)"       // 匹配"DataRoot\0"格式，提取编号0
    };

            // Patterns are tried one at a time, and the loop stops at the first success, so later,
            // more generic patterns never override an earlier match.
            foreach (string pattern in patterns)
            {
                // Each call compiles or looks up the pattern through the static Regex cache.
                // IgnoreCase lets "scsi 2" match the SCSI pattern and return "2".
                var match = System.Text.RegularExpressions.Regex.Match(input, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Groups[0] is the whole match and Groups[1] the first capture. Each pattern here
                // declares at least one capture group, so a successful match has index 1.
                if (match.Success && match.Groups.Count > 1)
                {
                    return match.Groups[1].Value;
                }
            }

            return "Unknown";
        }



        // 快速判断是否为虚拟硬盘
        private static bool IsVirtualHardDisk(ManagementObject setting)
        {
            // Both conditions must hold: ResourceType must equal the string "31" and the subtype
            // must be one of the two listed names. A missing property yields null, which fails the
            // comparison, so such objects are skipped.
            string resourceType = setting["ResourceType"]?.ToString();
            string subType = setting["ResourceSubType"]?.ToString();
            return resourceType == "31" &&
                   (subType == "Microsoft:Hyper-V:Virtual Hard Disk" ||
                    subType == "Microsoft:Hyper-V:Synthetic Disk Drive");
        }

        // 获取磁盘路径
        private static string GetDiskPath(ManagementObject storageSetting)
        {                    
            // HostResource must come back as a string array to be used. Any other type, null or an
            // empty array gives an empty string. Only the first element is returned even if
            // several paths are present.
            if (storageSetting["HostResource"] is string[] paths && paths.Length > 0)
            {
                return paths[0];
            }
            return string.Empty;
        }

        // 获取磁盘大小
        private static long GetDiskSize(ManagementObject storageSetting)
        {
            // A null VirtualQuantity maps to 0. Any other value goes through Convert.ToInt64,
            // which throws for non-numeric strings or values beyond the long range.
            object val = storageSetting["VirtualQuantity"];
            return val != null ? Convert.ToInt64(val) : 0;
        }


        // 关键方法：找到当前激活的虚拟系统设置
        private static ManagementObject FindCurrentVirtualSystemSetting(ManagementObject vm)
        {
            // Makes up to three passes over the VM's related Msvm_VirtualSystemSettingData
            // objects. First it returns any setting IsCurrentActiveSetting accepts, then the first
            // whose VirtualSystemType contains none of "Snapshot", "Recovery" or "Planned", then
            // simply the first object. An empty collection or any exception yields null, and the
            // exception is only written to the console.
            try
            {
                // Get reloads the VM so the later Name read in IsCurrentActiveSetting sees all
                // properties, not just those the searcher returned.
                vm.Get(); // 确保虚拟机对象已加载所有属性
                // The same collection object is enumerated by several loops below, and Count is
                // read on it at the end.
                var settingDataList = vm.GetRelated("Msvm_VirtualSystemSettingData");

                foreach (ManagementObject setting in settingDataList)
                {
                    setting.Get();
                    string description = setting["VirtualSystemType"]?.ToString() ?? "";
                    string elementName = setting["ElementName"]?.ToString() ?? "";

                    // Writes one diagnostic line per inspected setting to the console, so hosts
                    // with many checkpoints produce many lines per call.
                    Console.WriteLine($"检查设置: {elementName}, 类型: {description}");

                    // 检查是否为当前激活的设置
                    if (IsCurrentActiveSetting(setting, vm))
                    {
                        return setting;
                    }
                }

                // 如果没有找到明确的当前设置，返回第一个非快照设置
                foreach (ManagementObject setting in settingDataList)
                {
                    setting.Get();
                    string description = setting["VirtualSystemType"]?.ToString() ?? "";
                    // The checks use case-sensitive Contains, so a type string holding "snapshot"
                    // in lower case would not be excluded here.
                    if (!description.Contains("Snapshot") && !description.Contains("Recovery") && !description.Contains("Planned"))
                    {
                        return setting;
                    }
                }

                // 最后返回第一个可用的设置
                if (settingDataList.Count > 0)
                {
                    // Reached only when every setting was rejected above. Count above zero
                    // guarantees that First does not throw.
                    return settingDataList.Cast<ManagementObject>().First();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("查找当前设置失败: " + ex.Message);

            }
            return null;
        }

        // 判断是否为当前激活的设置
        private static bool IsCurrentActiveSetting(ManagementObject setting, ManagementObject vm)
        {
            // Both objects are reloaded on every call, and FindCurrentVirtualSystemSetting calls
            // this once per setting, so a VM with N settings costs about 2N extra Get round trips.
            // Three checks run in order; the first that passes returns true.
            setting.Get();
            vm.Get();

            // Missing properties become empty strings, so the Contains checks below never see
            // null.
            string virtualSystemType = setting["VirtualSystemType"]?.ToString() ?? "";
            string vmName = vm["Name"]?.ToString() ?? "";
            string instanceID = setting["InstanceID"]?.ToString() ?? "";

            // 检查是否为当前活动设置的几种方式

            // 方法1: 检查 VirtualSystemType
            if (virtualSystemType.Contains("Microsoft:Hyper-V:Synthetic:Current") || virtualSystemType.Contains("Current") || virtualSystemType.Contains("Active"))
            {
                // Any type containing "Current" or "Active", with that exact casing, is accepted
                // at once without looking at InstanceID.
                return true;
            }

            // 方法2: 检查 InstanceID 是否包含虚拟机名称但不是快照
            if (instanceID.Contains(vmName) && !virtualSystemType.Contains("Snapshot"))
            {
                // string.Contains("") is true, so when the VM's Name is empty, every setting whose
                // type lacks "Snapshot" passes this check.
                return true;
            }

            // 方法3: 如果虚拟机有快照，检查是否是第一个快照设置
            if (IsVirtualMachineSnapshot(vm))
            {
                // Reached only when the VM has at least one snapshot-type setting. The filter
                // reads VirtualSystemType from the objects as GetRelated returned them, without
                // calling Get on each.
                var allSettings = vm.GetRelated("Msvm_VirtualSystemSettingData").Cast<ManagementObject>()
                    .Where(s => {
                        var desc = s["VirtualSystemType"];
                        return desc != null && desc.ToString()?.Contains("Snapshot") == true;
                    });

                // FirstOrDefault takes the first snapshot-type setting in enumeration order,
                // despite the variable's name, and the result is whether it is the same object as
                // setting.
                var lastSnapshot = allSettings.FirstOrDefault();
                return lastSnapshot == setting;
            }

            return false;
        }

        // 判断虚拟机是否有快照
        private static bool IsVirtualMachineSnapshot(ManagementObject vm)
        {
            // Returns true as soon as one related setting has a VirtualSystemType containing
            // "Snapshot". No such setting, or any exception, returns false.
            try
            {
                var relatedObjects = vm.GetRelated("Msvm_VirtualSystemSettingData");
                foreach (ManagementObject obj in relatedObjects)
                {
                    obj.Get();
                    if (obj["VirtualSystemType"]?.ToString()?.Contains("Snapshot") == true)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Scans every Msvm_MemorySettingData on the local v2 namespace and classifies each by the
        /// third backslash-separated segment of its InstanceID. "Maximum" sets Total; "Default" and
        /// "Minimum" are ignored; every other entry's Limit is added to RunningMemory. Example: a
        /// Maximum limit of 65536 and two other limits of 4096 and 8192 give 0 and 65536 - 12288 =
        /// 53248. Failures return -1, the message and 0.
        /// </summary>
        public static Tuple<int, string, long> GetAvailableMemory()
        {
            string HyperMemoryQuery = "SELECT * FROM  Msvm_MemorySettingData ";
            long Total = 0;
            long RunningMemory = 0;
            try
            {
                // The searcher is given the namespace string, so it always runs against the local
                // machine.
                using (System.Management.ManagementObjectSearcher seacher = new System.Management.ManagementObjectSearcher(NAMESPACE_HYPER_V2, HyperMemoryQuery))
                {
                    var result = seacher.Get();
                    foreach (System.Management.ManagementObject mo in result)
                    {
                        mo.Get();
                        string id = mo.Properties["InstanceID"].Value?.ToString();
                        // A null InstanceID makes Split throw NullReferenceException, and an ID
                        // with fewer than three segments makes items[2] throw
                        // IndexOutOfRangeException; both end in the -1 result.
                        var items = id.Split('\\');
                        // The segment comparison is exact and case-sensitive, so "default" in
                        // lower case would be counted as a running entry.
                        if (items[2] == "Default" || items[2] == "Minimum") continue;
                        var limit = mo.Properties["Limit"].Value;
                        // Entries whose Limit is null or the literal text "unknown" contribute
                        // nothing, neither to Total nor to RunningMemory.
                        if (limit == null || limit.ToString() == "unknown") continue;
                        if (items[2] == "Maximum")
                        {
                            // If several entries carry the "Maximum" segment, the last one
                            // enumerated sets Total.
                            Total = Convert.ToInt64(limit);
                            continue;
                        }
                        // Convert.ToInt64 throws for a non-numeric Limit, and the catch then
                        // discards the whole sum.
                        RunningMemory += Convert.ToInt64(limit);

                    }
                }

            }
            catch (Exception ex)
            {
                // Item1 -1 marks failure; Item2 carries the exception message and Item3 is 0.
                return new Tuple<int, string, long>(-1, ex.Message, 0);
            }
            // The difference is not clamped. With no "Maximum" entry Total stays 0, so any running
            // limits make the result negative.
            return new Tuple<int, string, long>(0, "", Total - RunningMemory);
        }

        /// <summary>
        /// Starts from host totals from GetTotalProcessAndMemory. With excludeRunning false those
        /// totals are returned untouched. Otherwise it lists VMs through PowerShell, treats the VM
        /// named by vmid as Off, sums processors and startup memory of every VM not "Off", and also
        /// subtracts the host defaults. Example: 16 logical CPUs, running VMs with 4 and 2
        /// processors, vmid matching the 4-processor VM and a host default of 1 CPU leave 16 - 2 -
        /// 1 = 13.
        /// </summary>
        public static Tuple<string, int, long> GetAvailableDynamicCpuAndMemroy(string vmid, bool excludeRunning = false)
        {
            var totalCup = GetTotalProcessAndMemory();
            // Any error text from the totals query is replaced by a fixed message, and both
            // numbers are reported as 0.
            if (!string.IsNullOrEmpty(totalCup.Item1)) return new Tuple<string, int, long>("stat total cpu and memory failed", 0, 0);
            // This early return skips the host default deductions as well as the VM sums.
            if (!excludeRunning) return new Tuple<string, int, long>("", totalCup.Item2, totalCup.Item3);

            // A null first argument is passed to PSHelper.ExecuteCommand, and only the selected
            // columns are requested for each VM.
            var vms = WELBELOR.HyperV.API.PSHelper.ExecuteCommand<PSVmInfo>(null, "get-vm | select VMId,ProcessorCount,MemoryStartup,State");
            if (!vms.Succeeded) return new Tuple<string, int, long>(vms.ErrorMessage, 0, 0);
            int processUsed = 0;
            long memoryUsed = 0;

            if (vms.Datas != null && vms.Datas.Count > 0)
            {
                if (!string.IsNullOrEmpty(vmid))
                {
                    // The match lowercases both sides, so the vmid comparison ignores case. An
                    // empty vmid skips this step entirely.
                    var tempVM = vms.Datas.Find(v => v.VMId.ToString().ToLower() == vmid.ToLower());
                    if (tempVM != null)
                    {
                        // Setting the state to "Off" removes this VM from the sums below, so its
                        // own processors and memory count as available, which matters when
                        // resizing that VM.
                        if (tempVM.State != "Off") tempVM.State = "Off";
                    }
                }
                // State is compared exactly with "Off", so every other state, including paused or
                // saved ones, counts as using resources.
                memoryUsed = vms.Datas.Where(m => m.State != "Off").Sum(v => v.MemoryStartup);
                processUsed = vms.Datas.Where(m => m.State != "Off").Sum(v => Convert.ToInt32(v.ProcessorCount));
            }
            // The error text from GetHostUseDefaultMemory is ignored; on failure its fallback of
            // 1024 * 1024 is still multiplied by 1024 and subtracted. Example: a Limit of 1024
            // subtracts 1048576.
            var defaultMemory = GetHostUseDefaultMemory().Item2 * 1024;
            // The error text is ignored here too; when lookup fails, the fallback of 1 processor
            // is subtracted.
            var defaultProcess = GetHostUseDefaultCpu().Item2;
            return new Tuple<string, int, long>("", totalCup.Item2 - processUsed - defaultProcess, totalCup.Item3 - memoryUsed - defaultMemory);
        }

        /// <summary>
        /// Reads NumberOfLogicalProcessors and TotalPhysicalMemory from Win32_ComputerSystem on the
        /// local root\cimv2 namespace. If several instances were returned, the last one's values
        /// would stand. An empty Item1 means success; on exception both numbers are 0 and Item1
        /// holds the message.
        /// </summary>
        public static Tuple<string, int, long> GetTotalProcessAndMemory()
        {
            string HyperMemoryQuery = "SELECT * FROM Win32_ComputerSystem";
            int TotalCPU = 0;
            long PhysicalMemory = 0;
            try
            {
                using (System.Management.ManagementObjectSearcher seacher = new System.Management.ManagementObjectSearcher(NAMESPACE_CIMV2, HyperMemoryQuery))
                {
                    var result = seacher.Get();
                    foreach (System.Management.ManagementObject mo in result)
                    {
                        mo.Get();

                        // A null property leaves the matching total at 0 rather than throwing.
                        if (mo.Properties["NumberOfLogicalProcessors"].Value != null) TotalCPU = Convert.ToInt32(mo.Properties["NumberOfLogicalProcessors"].Value);
                        if (mo.Properties["TotalPhysicalMemory"].Value != null) PhysicalMemory = Convert.ToInt64(mo.Properties["TotalPhysicalMemory"].Value);

                    }
                }
            }
            catch (Exception ex)
            {
                return new Tuple<string, int, long>(ex.Message, 0, 0);
            }
            return new Tuple<string, int, long>("", TotalCPU, PhysicalMemory);
        }


        /// <summary>
        /// Returns MaxNumaNodesPerSocket times MaxProcessorsPerNumaNode from the first
        /// Msvm_ProcessorSettingData whose InstanceID has "Minimum" as its third segment. Example:
        /// 2 and 8 give 16. No such entry returns ("", 1), and an exception returns (message, 1).
        /// </summary>
        public static Tuple<string, int> GetHostUseDefaultCpu()
        {
            string HyperMemoryQuery = "SELECT * FROM  Msvm_ProcessorSettingData ";
            try
            {
                using (System.Management.ManagementObjectSearcher seacher = new System.Management.ManagementObjectSearcher(NAMESPACE_HYPER_V2, HyperMemoryQuery))
                {
                    var result = seacher.Get();
                    foreach (System.Management.ManagementObject mo in result)
                    {
                        mo.Get();
                        string id = mo.Properties["InstanceID"].Value?.ToString();
                        var items = id.Split('\\');
                        // Same InstanceID layout as in GetAvailableMemory: an ID with fewer than
                        // three segments throws and lands in the catch.
                        if (items[2] != "Minimum") continue;
                        // Convert.ToInt32 of a null value yields 0, so a missing property makes
                        // the product 0 instead of failing.
                        int maxNumaNodesPerSocket = Convert.ToInt32(mo.Properties["MaxNumaNodesPerSocket"].Value);
                        int maxProcessorsPerNumaNode = Convert.ToInt32(mo.Properties["MaxProcessorsPerNumaNode"].Value);
                        return new Tuple<string, int>("", maxNumaNodesPerSocket * maxProcessorsPerNumaNode);
                    }
                }
            }
            catch (Exception ex)
            {
                // Callers reading only Item2 still get a usable count of 1 when the query fails.
                return new Tuple<string, int>(ex.Message, 1);
            }
            return new Tuple<string, int>("", 1);
        }

        /// <summary>
        /// Returns the Limit of the first Msvm_MemorySettingData whose InstanceID has "Default" as
        /// its third segment. No match returns ("", 1048576), and an exception returns (message,
        /// 1048576).
        /// </summary>
        public static Tuple<string, int> GetHostUseDefaultMemory()
        {
            string HyperMemoryQuery = "SELECT * FROM  Msvm_MemorySettingData ";
            try
            {
                using (System.Management.ManagementObjectSearcher seacher = new System.Management.ManagementObjectSearcher(NAMESPACE_HYPER_V2, HyperMemoryQuery))
                {
                    var result = seacher.Get();
                    foreach (System.Management.ManagementObject mo in result)
                    {
                        mo.Get();
                        string id = mo.Properties["InstanceID"].Value?.ToString();
                        var items = id.Split('\\');
                        // Only an exact, case-sensitive "Default" segment is accepted.
                        if (items[2] != "Default") continue;
                        // Convert.ToInt32 throws OverflowException for a Limit above int.MaxValue,
                        // which sends the call to the fallback value.
                        int limit = Convert.ToInt32(mo.Properties["Limit"].Value);
                        return new Tuple<string, int>("", limit); ;
                    }
                }
            }
            catch (Exception ex)
            {
                // GetAvailableDynamicCpuAndMemroy ignores Item1, so this fallback is what it
                // subtracts after multiplying by 1024.
                return new Tuple<string, int>(ex.Message, 1024 * 1024);
            }
            return new Tuple<string, int>("", 1024 * 1024);
        }

        /// <summary>
        /// Scans every disk-type Msvm_ResourceAllocationSettingData in the local v2 namespace,
        /// across all VMs, and keeps those IsDiskInSnapshot ties to snapshotId. Each hit yields a
        /// PSnapshotDisk carrying only the path. Errors are written to the console, and the disks
        /// collected before the failure are returned.
        /// </summary>
        public static List<PSnapshotDisk> GetSnapshotDisksById(string snapshotId, string vmId = null)
        {
            var snapshotDisks = new List<PSnapshotDisk>();
            try
            {
                // 1. 连接到Hyper-V命名空间
                ManagementScope scope = new ManagementScope(NAMESPACE_HYPER_V2);
                // Connect runs explicitly here, so a connection failure surfaces before the query
                // and leaves an empty list.
                scope.Connect();

                // 2. 查询所有磁盘资源
                ObjectQuery query = new ObjectQuery(
                    "SELECT * FROM Msvm_ResourceAllocationSettingData WHERE ResourceSubType = 'Microsoft:Hyper-V:Virtual Hard Disk' or ResourceSubType = 'Microsoft:Hyper-V:Synthetic Disk Drive'");

                // Both the searcher and its result collection are disposed when the block ends, so
                // the objects must not be kept past this method.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                using (ManagementObjectCollection disks = searcher.Get())
                {
                    // IsDiskInSnapshot issues its own association query for every disk, so the
                    // cost grows with the total number of disks on the host.
                    foreach (ManagementObject disk in disks)
                    {
                        // 3. 检查是否属于目标快照
                        if (IsDiskInSnapshot(disk, snapshotId, scope))
                        {
                            var snapDisk = new PSnapshotDisk();
                            // HostResource is an array, so its first entry is taken as the path;
                            // a missing or empty value gives an empty path.
                            snapDisk.Path = GetDiskPath(disk);
                            snapshotDisks.Add(snapDisk);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"错误: {ex.Message}");
            }

            return snapshotDisks;
        }

        // 方法：从虚拟机获取快照磁盘（快照中的磁盘）
        private static List<string> GetDisksFromSnapshot(ManagementObject snapshot, ManagementScope scope)
        {
            // Builds an ASSOCIATORS OF query from the snapshot's InstanceID to its virtual hard
            // disk allocation objects. Each non-empty HostResource text found is printed and
            // collected. Errors are printed, and the paths found so far are returned.
            var snapshotDisks = new List<string>();

            try
            {
                // The doubled braces in the interpolated string produce the literal braces that
                // WQL requires around the object path in an ASSOCIATORS OF query.
                var diskQuery = new ObjectQuery(
                    $"ASSOCIATORS OF {{Msvm_VirtualSystemSettingData.InstanceID='{snapshot["InstanceID"]}'}} " +
                    $"WHERE ResultClass = Msvm_ResourceAllocationSettingData " +
                    $"AND ResourceSubType = 'Microsoft:Hyper-V:Virtual Hard Disk'");

                using (var diskSearcher = new ManagementObjectSearcher(scope, diskQuery))
                using (var disks = diskSearcher.Get())
                {
                    foreach (ManagementObject disk in disks)
                    {
                        // HostResource is read through ToString on the property value rather than
                        // through GetDiskPath, and empty or null results are skipped.
                        string diskPath = disk["HostResource"]?.ToString();
                        if (!string.IsNullOrEmpty(diskPath))
                        {
                            Console.WriteLine($"找到快照磁盘: {diskPath}");
                            snapshotDisks.Add(diskPath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"获取快照磁盘错误: {ex.Message}");
            }

            return snapshotDisks;
        }

        // 辅助方法：检查磁盘是否属于特定快照
        private static bool IsDiskInSnapshot(ManagementObject disk, string targetSnapshotId, ManagementScope scope)
        {
            // A disk matches only when it has a non-empty Parent, its first related
            // Msvm_VirtualSystemSettingData loads, that setting's SettingType is the string "5",
            // and its VirtualSystemIdentifier equals targetSnapshotId ignoring case. A null target
            // or identifier compares false, and any exception returns false.
            try
            {
                // 方法1: 检查磁盘的Parent属性是否指向目标快照
                string parentPath = disk["Parent"]?.ToString();
                // Disks without a Parent are rejected before the association query, which avoids
                // that extra round trip.
                if (string.IsNullOrEmpty(parentPath)) return false;

                // 方法2: 获取父设置对象并检查快照ID
                var parentSetting = disk.GetRelated("Msvm_VirtualSystemSettingData").Cast<ManagementObject>().FirstOrDefault();
                if (parentSetting == null) return false;
                parentSetting.Get();

                string snapshotIdentifier = parentSetting["VirtualSystemIdentifier"]?.ToString();
                string settingType = parentSetting["SettingType"]?.ToString();

                // 检查是否是快照类型（SettingType=5）
                return settingType == "5" &&
                       snapshotIdentifier?.Equals(targetSnapshotId, StringComparison.OrdinalIgnoreCase) == true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Rejects names containing a double quote with -1, then starts "cmd /CMd" with the quoted
        /// name through Win32_Process.Create on the scope. The working directory is
        /// CurrentDirectory, or "C:\" when that is null or empty. 0 means the create call returned;
        /// the method does not read its ReturnValue.
        /// </summary>
        public int CreateRemoteDirectory(ManagementScope scope, string DirectoryName, string CurrentDirectory)
        {
            // The name is wrapped in double quotes below, so a quote inside it would split the
            // command-line argument.
            if (ContainsQuote(DirectoryName)) return -1;
            try
            {
                string _CurrentDirectory = CurrentDirectory;
                if (string.IsNullOrEmpty(CurrentDirectory))
                {
                    _CurrentDirectory = "C:\\";
                }
                // The arguments are no context, an unlimited timeout and amended qualifiers
                // enabled.
                ObjectGetOptions theOptions = new ObjectGetOptions(null, TimeSpan.MaxValue, true);
                ManagementPath thePath = new ManagementPath("Win32_Process");
                ManagementClass mc = new ManagementClass(scope, thePath, theOptions);
                ManagementBaseObject inParams = mc.GetMethodParameters("Create");
                // Relative names resolve against the CurrentDirectory set next, on the target
                // machine.
                inParams["CommandLine"] = "cmd /CMd \"" + DirectoryName + "\"";
                inParams["CurrentDirectory"] = _CurrentDirectory;
                ManagementBaseObject outParams = null;
                outParams = mc.InvokeMethod("Create", inParams, null);
                // Win32_Process.Create reports only whether the process started, so 0 does not
                // mean the directory exists.
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Repoints the caller's scope at \\machineName\root\DEFAULT:StdRegProv and connects, then
        /// calls StdRegProv.CreateKey with the hive number from GetHiveValue and the subkey path.
        /// The scope object stays changed after the call, so reusing it for another namespace needs
        /// a new Path. Only ManagementException is turned into -1; other exceptions propagate, and
        /// CreateKey's own ReturnValue is not read.
        /// </summary>
        public int CreateRemoteKey(ManagementScope connectionScope, string machineName, Microsoft.Win32.RegistryKey BaseKey, string key)
        {
            try
            {
                ObjectGetOptions op = new ObjectGetOptions(null, TimeSpan.MaxValue, true);
                // machineName is inserted into the path as given, so a local call needs a
                // resolvable name such as "." or "localhost".
                connectionScope.Path =
                new ManagementPath("\\\\" + machineName + "\\root\\DEFAULT:StdRegProv");
                connectionScope.Connect();
                ManagementClass wmi = new ManagementClass(connectionScope,
                new ManagementPath("DEFAULT:StdRegProv"), op);
                ManagementBaseObject inParams = wmi.GetMethodParameters("CreateKey");
                // BaseKey is matched by its Name, so a RegistryKey for a subkey falls into
                // GetHiveValue's default branch.
                inParams["hDefKey"] = GetHiveValue(BaseKey);
                inParams["sSubKeyName"] = key;

                // Intermediate keys in sSubKeyName are created by CreateKey as needed, so
                // "Software\A\B" works in one call.
                ManagementBaseObject outParams = wmi.InvokeMethod("CreateKey", inParams, null);
            }
            catch (ManagementException)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Same connection steps as CreateRemoteKey, including the permanent change to
        /// connectionScope.Path. It then calls SetStringValue to write a string value under key.
        /// The parameter objects are disposed after the call, and the class is disposed in finally.
        /// Only ManagementException maps to -1.
        /// </summary>
        public int CreateRemoteValue(ManagementScope connectionScope, string machineName, Microsoft.Win32.RegistryKey BaseKey, string key, string valueName, string value)
        {
            ManagementClass wmi = null;
            try
            {
                ObjectGetOptions op = new ObjectGetOptions(null, TimeSpan.MaxValue, true);
                // 连接到目标计算机的 WMI
                connectionScope.Path =
                new ManagementPath("\\\\" + machineName + "\\root\\DEFAULT:StdRegProv");
                connectionScope.Connect();
                wmi = new ManagementClass(connectionScope,
                new ManagementPath("DEFAULT:StdRegProv"), op);
                ManagementBaseObject inParams = wmi.GetMethodParameters("SetStringValue");
                inParams["hDefKey"] = GetHiveValue(BaseKey);
                inParams["sSubKeyName"] = key;
                inParams["sValue"] = value;
                inParams["sValueName"] = valueName;
                ManagementBaseObject outParams = wmi.InvokeMethod("SetStringValue", inParams, null);

                inParams.Dispose();
                outParams?.Dispose();
            }
            catch (ManagementException)
            {
                return -1;
            }
            finally
            {
                // Runs on success and on the ManagementException path; other exceptions also pass
                // through here before propagating.
                wmi?.Dispose();
            }
            return 0;
        }

        /// <summary>
        /// When the scope's server is exactly "localhost", the class is bound without the scope, so
        /// it resolves against the default local namespace, not the namespace in scope.Path. Other
        /// servers bind through the scope. GetScope builds local scopes with the server
        /// "localhost", which is what this check expects.
        /// </summary>
        public ManagementClass GetClass(ManagementScope scope, string ClassName, ObjectGetOptions option = null)
        {
            // The comparison is case-sensitive and literal, so a scope created as
            // "\\LOCALHOST\..." or "\\.\..." takes the remote branch.
            if (scope.Path.Server == "localhost") return new ManagementClass(new ManagementPath(ClassName), option);
            return new ManagementClass(scope, new ManagementPath(ClassName), option);
        }

        /// <summary>
        /// Shares FolderPath as ShareName with a security descriptor whose DACL holds one ACE
        /// granting full control to the scope's Username. The trustee domain comes from the scope's
        /// Authority. Returns 0 when Create reports 0 or 22, the Create return code for any other
        /// value, or -1 after an exception, whose message goes to logs when a list is supplied.
        /// </summary>
        public int CreateShareNetFolder(ManagementScope scope, string FolderPath, string ShareName, string Description, List<string> logs = null)
        {
            ManagementClass managementClass = null;
            ManagementClass managementClass2 = null;
            ManagementClass managementClass3 = null;
            ManagementClass managementClass4 = null;
            try
            {
                managementClass = GetClass(scope, "Win32_Share");
                ManagementBaseObject methodParameters = managementClass.GetMethodParameters("Create");
                methodParameters["Description"] = Description;
                methodParameters["Name"] = ShareName;
                methodParameters["Path"] = FolderPath;
                // Type 0 requests an ordinary share, which Win32_Share.Create distinguishes from
                // other share types by this number.
                methodParameters["Type"] = 0;

                ManagementBaseObject managementBaseObject;
                string domain = "";
                // Authority has the form "ntlmdomain:X". The part after the colon is the trustee
                // domain, and "." or "default" means none. A local scope has no Authority, and so
                // no domain.
                string[] parts = (scope.Options.Authority ?? "").Split(new char[] { ':' });
                if (parts.Length > 1)
                {
                    domain = parts[1];
                    if (domain == "." || domain.ToLower() == "default") domain = "";
                }
                List<ManagementBaseObject> dacl = new List<ManagementBaseObject>();
                managementClass2 = GetClass(scope, "win32_trustee");
                // The trustee is the account the scope connects as. A scope built by the local
                // branch of GetScope has default ConnectionOptions, so its Username is whatever
                // those defaults hold.
                managementClass2.Properties["Name"].Value = scope.Options.Username;
                managementClass2.Properties["Domain"].Value = domain;
                managementClass3 = GetClass(scope, "win32_ace");
                // ObjectInherit and ContainerInherit spread the ACE to files and subfolders, while
                // NoPropagateInherit stops it beyond the immediate children.
                managementClass3.Properties["AccessMask"].Value = FileSystemRights.FullControl;
                // The enum values are stored as the ACE's numeric flags, combined with a bitwise
                // OR.
                managementClass3.Properties["AceFlags"].Value = AceFlags.ObjectInherit | AceFlags.ContainerInherit | AceFlags.NoPropagateInherit;
                managementClass3.Properties["AceType"].Value = AceType.AccessAllowed;
                managementClass3.Properties["Trustee"].Value = managementClass2;

                dacl.Add(managementClass3);
                managementClass4 = GetClass(scope, "Win32_SecurityDescriptor");
                // ControlFlags is set to 1 before the DACL, and the array holds the single ACE
                // built above.
                managementClass4.Properties["ControlFlags"].Value = 1u;
                managementClass4.Properties["DACL"].Value = dacl.ToArray();
                methodParameters["Access"] = managementClass4;

                managementBaseObject = managementClass.InvokeMethod("Create", methodParameters, null);
                // Unboxing to uint throws InvalidCastException if ReturnValue arrives as another
                // type; the catch turns that into -1.
                uint returnValue = (uint)managementBaseObject.Properties["ReturnValue"].Value;
                managementClass4.Dispose();
                managementClass3.Dispose();
                managementClass2.Dispose();
                // Both 0 and 22 fall through to the final return 0, so the caller cannot tell them
                // apart.
                if (returnValue != 0 && returnValue != 22)
                {
                    return Convert.ToInt32(returnValue);
                }
            }
            catch (Exception ex)
            {
                if (logs != null) logs.Add("Create NetShare failed: " + ex.Message);
                return -1;
            }
            finally
            {
                if (managementClass4 != null) managementClass4.Dispose();
                if (managementClass3 != null) managementClass3.Dispose();
                if (managementClass2 != null) managementClass2.Dispose();
                if (managementClass != null) managementClass.Dispose();
            }
            return 0;
        }
        /// <summary>
        /// Deletes every Win32_Share whose Name matches ShareName. No match still returns 0. Any
        /// exception returns -1, and the collection is disposed in finally.
        /// </summary>
        public int RemoveShareNetFolder(ManagementScope scope, string ShareName)
        {
            ManagementObjectCollection managementObjectCollection = null;
            try
             {
                // The name is escaped because it sits inside a single-quoted WQL literal.
                managementObjectCollection = WmiQuery(scope, "Select * from Win32_Share Where Name = '" + EscapeWql(ShareName) + "'");
                foreach (ManagementObject managementObject in managementObjectCollection)
                {
                    // Delete's ReturnValue is not inspected, so a share the provider refuses to
                    // remove still yields 0.
                    managementObject.InvokeMethod("Delete", null, null);
                }
            }
            catch (ManagementException)
            {
                return -1;

            }
            catch (Exception)
            {
                return -1;
            }
            finally
            {
                if (managementObjectCollection != null) managementObjectCollection.Dispose();
            }

            return 0;
        }

        /// <summary>
        /// Maps a drive letter to uncPath on the target by starting "subst X: \"path\"" through
        /// Win32_Process.Create. A path containing a double quote is refused with (false, "invalid
        /// path"). Success gives (true, ReturnValue as text), with "-2" when ReturnValue cannot be
        /// read. Exceptions are logged through LogManager and return (false, message).
        /// </summary>
        public Tuple<bool, string> MappingSubDrive(ManagementScope scope, string letter, string uncPath)
        {
            if (ContainsQuote(uncPath)) return new Tuple<bool, string>(false, "invalid path");
            ManagementClass managementClass = null;
            try
            {
                // Accepts "Z" or "Z:"; both become "Z:". A null letter throws here and is reported
                // as (false, message).
                if (!letter.EndsWith(":")) letter += ":";
                managementClass = GetClass(scope, "Win32_Process");
                ManagementBaseObject methodParameters = managementClass.GetMethodParameters("Create");
                methodParameters["CommandLine"] = "subst " + letter + " \"" + uncPath + "\"";
                ManagementBaseObject managementBaseObject = managementClass.InvokeMethod("Create", methodParameters, null);
                string result = "-1";
                try
                {
                    // Win32_Process.Create's ReturnValue reflects only whether the process
                    // started; subst's own result is never returned.
                    result = managementBaseObject.Properties["ReturnValue"].Value.ToString();

                }
                catch
                {
                    result = "-2";
                }
                if(managementBaseObject!=null) managementBaseObject.Dispose();
                if (methodParameters != null) methodParameters.Dispose();
                // Item1 is true whenever the create call returned, so callers must check Item2 for
                // "0".
                return new Tuple<bool, string>(true, result);
            }
            catch (Exception err)
            {
                LogManager.Instance.WriteError("mapD", "path:" + uncPath + ", Error:" + err.Message);
                return new Tuple<bool, string>(false, err.Message);
            }
            finally
            {
                if (managementClass != null) managementClass.Dispose();
            }
        }

        /// <summary>
        /// Starts "subst X: /d" on the target to remove a mapping. True means only that the create
        /// call returned; any exception, including a null letter, gives false.
        /// </summary>
        public bool UnmappingSubDrive(ManagementScope scope, string letter)
        {
            ManagementClass managementClass = null;
            try
            {
                // A null scope falls back to the local root\cimv2 scope, whose server is
                // "localhost", so GetClass takes its local branch.
                if (scope == null) scope = GetScope();
                if (!letter.EndsWith(":")) letter += ":";
                managementClass =GetClass(scope, "Win32_Process");
                ManagementBaseObject methodParameters = managementClass.GetMethodParameters("Create");
                methodParameters["CommandLine"] = "subst " + letter + " /d";
                ManagementBaseObject managementBaseObject = managementClass.InvokeMethod("Create", methodParameters, null);
                if (managementBaseObject != null) managementBaseObject.Dispose();
                if (methodParameters != null) methodParameters.Dispose();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (managementClass != null) managementClass.Dispose();
            }
        }

        /// <summary>
        /// Lock guarding the one-time creation of the shared instance in the Instance getter.
        /// </summary>
        private static object lockObj = new object();
        private static WmiHelper instance = null;

        /// <summary>
        /// Double-checked locking: the first null check avoids taking the lock once the instance
        /// exists, and the second check inside the lock stops two threads that both saw null from
        /// creating two instances.
        /// </summary>
        public static WmiHelper Instance
        {
            get
            {
                if (instance == null)
                    lock (lockObj)
                    {
                        if (instance == null)
                            instance = new WmiHelper();
                    }
                return instance;
            }
        }

        /// <summary>
        /// Private, so Instance is the only way to obtain an object for the instance members.
        /// </summary>
        private WmiHelper() { }


        /// <summary>
        /// root\cimv2 holds the Win32_ classes; root\virtualization\v2 holds the Msvm_ Hyper-V
        /// classes queried above.
        /// </summary>
        internal static readonly string NAMESPACE_CIMV2 = @"root\cimv2";
        internal static readonly string NAMESPACE_HYPER_V1 = @"root\virtualization";
        internal static readonly string NAMESPACE_HYPER_V2 = @"root\virtualization\v2";
        /// <summary>
        /// Builds a scope whose path starts with "\\localhost\", which is exactly what the
        /// "localhost" server checks in GetClass, WmiQuery and GetServiceObject look for.
        /// </summary>
        internal ManagementScope GetScope(string wmiNamespace) { return new ManagementScope(@"\\localhost\" + wmiNamespace); }
        /// <summary>
        /// Resolves to the four-parameter overload with "localhost", which returns the local
        /// root\cimv2 scope without credentials.
        /// </summary>
        internal ManagementScope GetScope() { return GetScope(NAMESPACE_CIMV2, "localhost", "", ""); }
        internal ManagementScope GetScope(string wmiNamespace, string remoteComputer = "localhost", string userName = "", string password = "")
        {
            // Other spellings of the local machine, such as "." or the host's own name, take the
            // remote branch and go through credential setup.
            if (string.IsNullOrEmpty(remoteComputer) || remoteComputer.ToLower() == "localhost" || remoteComputer == "127.0.0.1")
            {
                return GetScope(wmiNamespace);
            }
            ManagementScope scope = new ManagementScope(@"\\" + remoteComputer + @"\" + wmiNamespace);
            scope.Options = new ConnectionOptions();
            // Forward slashes count as domain separators, so "LAB/admin" and "LAB\admin" behave
            // the same. A null userName throws NullReferenceException, which is not caught here.
            userName = userName.Replace("/", "\\");
            var users = userName.Split(new char[] { '\\' });
            string domain = "";
            // Example: "admin" gives domain "default" and user "admin"; ".\admin" also maps to
            // "default"; "LAB\admin" gives "LAB". With "a\b\c", only "a" and "b" are used.
            if (users.Length == 1)
            {
                domain = "default";
                userName = users[0];
            }
            else
            {
                domain = users[0];
                userName = users[1];
                if (domain == ".") domain = "default";
            }
            scope.Options.Username = userName;
            scope.Options.Password = password;
            scope.Options.Authentication = AuthenticationLevel.PacketPrivacy;
            scope.Options.Impersonation = ImpersonationLevel.Impersonate;
            scope.Options.EnablePrivileges = true;
            // CreateShareNetFolder later parses this Authority back into a trustee domain, turning
            // "default" into an empty domain.
            scope.Options.Authority = "ntlmdomain:" + domain;
            return scope;
        }
        /// <summary>
        /// Reads Name, csname, Caption and Version of the first Win32_OperatingSystem instance into
        /// a HostInfo. The codes are 0 for success, -1 when the query returns nothing, and -2 with
        /// the message when it throws.
        /// </summary>
        public Tuple<int, HostInfo, string> get_OSVersion(ManagementScope scope)
        {
            ManagementObjectCollection managementObjectCollection = null;
            try
            {
                managementObjectCollection = WmiQuery(scope, "Select Name,csname,Caption,Version from Win32_OperatingSystem");
                foreach (ManagementObject managementObject in managementObjectCollection)
                {
                    string osName = managementObject["Name"] as string;
                    string computerName = managementObject["csname"] as string;
                    string osCaption = managementObject["Caption"] as string;
                    string osVersion = managementObject["Version"] as string;
                    HostInfo hostInfo = new HostInfo();
                    hostInfo.OSName = osName;
                    hostInfo.Name = computerName;
                    hostInfo.OSVersion = osVersion;
                    hostInfo.OSCaption = osCaption;
                    // The "as string" casts give null instead of throwing if a property arrives as
                    // another type or is missing.
                    return new Tuple<int, HostInfo, string>(0, hostInfo, "success");
                }
                return new Tuple<int, HostInfo, string>(-1, null, "NotFound Host information");
            }
            catch (Exception ex)
            {
                return new Tuple<int, HostInfo, string>(-2, null, "Get host information failed:" + ex.Message);
            }
            finally
            {
                if (managementObjectCollection != null) managementObjectCollection.Dispose();
            }
        }

        /// <summary>
        /// Local scopes, those whose server is the string "localhost", are queried through the path
        /// string without Connect, so scope.Options are not applied. Other scopes are connected
        /// first and queried with their options. The caller owns the returned collection and should
        /// dispose it; exceptions are not caught here.
        /// </summary>
        internal ManagementObjectCollection WmiQuery(ManagementScope scope, string query)
        {
            ManagementObjectCollection managementObjectCollection = null;
            ObjectQuery theQuery = new ObjectQuery(query);
            // This is the same literal comparison as in GetClass, so the branch depends on how the
            // scope's path was spelled.
            if (scope.Path.Server == "localhost")
            {
                using (ManagementObjectSearcher searcher2 = new ManagementObjectSearcher(scope.Path.Path, query))
                {
                    managementObjectCollection = searcher2.Get();
                    searcher2.Dispose();
                }
            }
            else
            {
                // Connect applies the scope's credentials and authentication settings; a bad
                // password or an unreachable host throws from here.
                scope.Connect();
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, theQuery))
                {
                    managementObjectCollection = searcher.Get();
                    searcher.Dispose();
                }
            }
            return managementObjectCollection;
        }

        /// <summary>
        /// Queries Win32_ServerFeature on the local cimv2 namespace for an exact Name. It returns
        /// true when at least one instance comes back and lets query exceptions propagate.
        /// </summary>
        internal bool IsFeatureInstalled(string featureName)
        {
            string query = "select * from Win32_ServerFeature where Name = '" + EscapeWql(featureName) + "'";
            ManagementScope scope = GetScope(NAMESPACE_CIMV2);
            ManagementObjectCollection collection = WmiQuery(scope, query);
            return collection != null && collection.Count > 0;
        }

        /// <summary>
        /// Treats serviceName as a WMI class path and returns the first instance of that class, or
        /// null when there are none. The local branch binds without the scope, so it uses the
        /// default local namespace rather than the namespace in scope.Path.
        /// </summary>
        internal ManagementObject GetServiceObject(ManagementScope scope, string serviceName)
        {
            if (scope.Path.Server == "localhost")
            {
                ManagementPath path = new ManagementPath(serviceName);
                ManagementClass wmiClass = new ManagementClass(path, null);
                ManagementObjectCollection instanes = wmiClass.GetInstances();
                return GetFirstObjectFromCollection(instanes);
            }
            else
            {
                scope.Connect();
                ManagementPath path = new ManagementPath(serviceName);
                ManagementClass wmiClass = new ManagementClass(scope, path, null);
                ManagementObjectCollection instanes = wmiClass.GetInstances();
                return GetFirstObjectFromCollection(instanes);
            }
        }
        /// <summary>
        /// A null collection or a zero Count gives null; otherwise the first enumerated object is
        /// returned without looking at the rest.
        /// </summary>
        internal ManagementObject GetFirstObjectFromCollection(ManagementObjectCollection collection)
        {
            if (collection == null || collection.Count == 0)
                return null;

            foreach (ManagementObject o in collection)
                return o;

            return null;
        }

        /// <summary>
        /// Looks up a VM by display name (ElementName) or, when vmId is given, by Name, which takes
        /// precedence. Unlike GetVirutalMachine, a missing VM throws an exception whose message
        /// quotes the name argument even for id lookups. The collection is disposed in finally
        /// while the returned object stays in use by callers.
        /// </summary>
        internal ManagementObject GetTargetComputer(ManagementScope scope, string name, string vmId = null)
        {
            ManagementObjectCollection collection = null;
            try
            {
                string query = "SELECT * FROM Msvm_ComputerSystem WHERE ElementName = \"" + EscapeWql(name) + "\"";
                // Double-quoted WQL literals are used here; EscapeWql also escapes double quotes,
                // so either quoting style stays intact.
                if (!string.IsNullOrEmpty(vmId)) query = "SELECT * FROM Msvm_ComputerSystem WHERE Name = \""+ EscapeWql(vmId) + "\"";
                collection = WmiQuery(scope, query);
                ManagementObject vsms = GetFirstObjectFromCollection(collection);
                if (vsms == null)
                    throw new Exception("Could not find virtual machine with name \"" + name + "\"");
                return vsms;
            }
            finally
            {
                if (collection != null) collection.Dispose();
            }
        }

        /// <summary>
        /// Reads only Status and EnabledState for the VM matched by Name when isId is true, or by
        /// ElementName otherwise. A missing VM throws, and a null Status throws
        /// NullReferenceException, which also propagates.
        /// </summary>
        internal WMIVmInfo GetVirutalMachineStatus(ManagementScope scope, string name, bool isId)
        {
            string query = "SELECT Status,EnabledState FROM Msvm_ComputerSystem WHERE " + (isId ? "Name" : "ElementName") + " = \"" + EscapeWql(name) + "\"";
            ManagementObjectCollection collection = null;
            try
            {
                collection = WmiQuery(scope, query);
                ManagementObject vsms = GetFirstObjectFromCollection(collection);
                if (vsms == null)
                    throw new Exception("Could not find virtual machine with name \"" + name + "\"");
                ManagementObject managementObject2 = vsms;
                WMIVmInfo item = new WMIVmInfo();
                item.Status = managementObject2.Properties["Status"].Value.ToString();
                item.EnabledState = Convert.ToUInt16(managementObject2.Properties["EnabledState"].Value);
                return item;
            }
            finally
            {
                if (collection != null) collection.Dispose();
            }
        }

        /// <summary>
        /// Follows only Msvm_SettingsDefineState links in which the VM plays ManagedElement and the
        /// related object plays SettingData, so it returns the settings that define the VM's
        /// current state rather than every related settings object. The caller must dispose the
        /// collection.
        /// </summary>
        private ManagementObjectCollection GetRelated(ManagementObject vmSystem)
        {
            ManagementObjectCollection collection = vmSystem.GetRelated(
                    "Msvm_VirtualSystemSettingData",
                    "Msvm_SettingsDefineState",
                    null,
                    null,
                    "SettingData",
                    "ManagedElement",
                    false,
                    null);
            return collection;
        }

        /// <summary>
        /// Resolves the VM with GetTargetComputer, which throws when none is found, then reads its
        /// configuration through the private overload.
        /// </summary>
        internal VmConfig GetVirutalMachineConfig(ManagementScope scope, string vmName, string vmID)
        {
            var vmSystem = GetTargetComputer(scope, vmName, vmID);
            if (vmSystem == null) return null;
            return GetVirutalMachineConfig(vmSystem);
        }

        /// <summary>
        /// Uses only the first settings object from GetRelated. From it the method reads the first
        /// memory setting (VirtualQuantity and Limit), the first processor setting, the first
        /// synthetic NIC's Address, and the first IP of that NIC's first guest network
        /// configuration. Anything missing leaves the VmConfig field at its default.
        /// </summary>
        private VmConfig GetVirutalMachineConfig(ManagementObject vmSystem)
        {
            ManagementObjectCollection collection = GetRelated(vmSystem);
            VmConfig info = new VmConfig();
            foreach (ManagementObject baseObject in collection)
            {
                // Convert.ToInt64 maps a null VirtualQuantity or Limit to 0 instead of throwing.
                foreach (ManagementObject _baseObject in baseObject.GetRelated("Msvm_MemorySettingData"))
                {
                    info.MemoryStartup = Convert.ToInt64(_baseObject["VirtualQuantity"]);
                    info.MemoryMaximum = Convert.ToInt64(_baseObject["Limit"]);
                    break;
                }

                foreach (ManagementObject _baseObject2 in baseObject.GetRelated("Msvm_ProcessorSettingData"))
                {
                    info.ProcessorCount = Convert.ToInt64(_baseObject2["VirtualQuantity"]);
                    break;
                }
                foreach (ManagementObject _baseObject in baseObject.GetRelated("Msvm_SyntheticEthernetPortSettingData"))
                {
                    info.MacAddress = (string)_baseObject["Address"];
                    break;
                }
                foreach (ManagementObject _baseObject in baseObject.GetRelated("Msvm_SyntheticEthernetPortSettingData"))
                {
                    foreach (ManagementObject _baseObject2 in _baseObject.GetRelated("Msvm_GuestNetworkAdapterConfiguration"))
                    {
                        string[] addresses = (string[])_baseObject2["IPAddresses"];
                        if (addresses != null && addresses.Length > 0) info.IpAddress = addresses[0];
                        break;
                    }
                    break;
                }
                baseObject.Dispose();
                break;
            }
            if (collection != null) collection.Dispose();
            return info;
        }
        /// <summary>
        /// Finds the VM by ElementName or, when isId is true, by Name. A null name becomes "". Each
        /// property is copied with null turned into "", then the configuration fields are added.
        /// Progress lines go to logs, or to a local list the caller never sees when none is passed.
        /// No match returns null, and a configuration failure is logged while the item is still
        /// returned.
        /// </summary>
        internal WMIVmInfo GetVirutalMachine(ManagementScope scope, string name, bool isId = false, List<string> logs = null)
        {
            ManagementObjectCollection collection = null;
            if (logs == null) logs = new List<string>();
            try
            {
                // Normalising null keeps the query text valid and the log lines readable; an empty
                // ElementName simply matches VMs with an empty display name.
                if (string.IsNullOrEmpty(name)) name = "";
                string query = "SELECT * FROM Msvm_ComputerSystem WHERE ElementName = \"" + EscapeWql(name) + "\"";
                if (isId) query = "SELECT * FROM Msvm_ComputerSystem WHERE Name = \"" + EscapeWql(name) + "\"";
                logs.Add("begin query vm:" + name);
                collection = WmiQuery(scope, query);
                logs.Add("complete query vm:" + name);
                ManagementObject vsms = GetFirstObjectFromCollection(collection);
                if (vsms == null) return null;
                ManagementObject managementObject2 = vsms;
                logs.Add("begin read property.");
                WMIVmInfo item = new WMIVmInfo();
                item.VMPath = managementObject2.Path == null ? "" : managementObject2.Path.Path;
                item.Caption = managementObject2.Properties["Caption"].Value == null ? "" : managementObject2.Properties["Caption"].Value.ToString();
                item.Description = managementObject2.Properties["Description"].Value == null ? "" : managementObject2.Properties["Description"].Value.ToString();
                item.ElementName = managementObject2.Properties["ElementName"].Value == null ? "" : managementObject2.Properties["ElementName"].Value.ToString();
                if (managementObject2.Properties["EnabledState"].Value != null)
                    item.EnabledState = Convert.ToUInt16(managementObject2.Properties["EnabledState"].Value);
                item.Name = managementObject2.Properties["Name"].Value == null ? "" : managementObject2.Properties["Name"].Value.ToString();
                item.Status = managementObject2.Properties["Status"].Value == null ? "" : managementObject2.Properties["Status"].Value.ToString();
                logs.Add("begin read config.");
                try
                {
                    var config = this.GetVirutalMachineConfig(vsms);
                    logs.Add("complete read config.");
                    item.MemoryStartup = config.MemoryStartup;
                    item.ProcessorCount = config.ProcessorCount;
                    item.IpAddress = config.IpAddress;
                    item.MacAddress = config.MacAddress;
                }
                catch (Exception ex)
                {
                    logs.Add(" get VM config failed:" + ex.Message);
                }
                logs.Add("complete read property.");
                return item;
            }
            finally
            {
                if (collection != null) collection.Dispose();
            }
        }
        /// <summary>
        /// Returns the first Msvm_ComputerSystem instance of an unfiltered query, whichever the
        /// provider enumerates first, or null when there are none.
        /// </summary>
        internal ManagementObject GetHypervisorName(ManagementScope scope)
        {
            ManagementObjectCollection managementObjectCollection = null;
            try
            {
                managementObjectCollection = WmiQuery(scope, "SELECT * FROM Msvm_ComputerSystem");
                foreach (ManagementObject managementObject in managementObjectCollection)
                {
                    return managementObject;
                }
            }
            finally
            {
                if (managementObjectCollection != null) managementObjectCollection.Dispose();
            }
            return null;
        }
        /// <summary>
        /// Returns the UUID of the first Win32_ComputerSystemProduct in the scope's namespace, so
        /// the scope must point at root\cimv2. A null UUID throws NullReferenceException; an empty
        /// result returns null.
        /// </summary>
        internal string GetHostUUId(ManagementScope scope)
        {
            ManagementObjectCollection managementObjectCollection = null;
            try
            {
                managementObjectCollection = WmiQuery(scope, "SELECT * FROM Win32_ComputerSystemProduct");
                foreach (ManagementObject managementObject in managementObjectCollection)
                {
                    return managementObject.Properties["UUID"].Value.ToString();
                }
            }
            finally
            {
                if (managementObjectCollection != null) managementObjectCollection.Dispose();
            }
            return null;
        }


        /// <summary>
        /// Lists every Msvm_ComputerSystem, or only the one whose Name equals vmId. With a vmId it
        /// also fills IP, MAC, memory, CPU and guest OS for that entry. Name, EnabledState and
        /// ElementName must be non-null, or the NullReferenceException propagates after the finally
        /// disposes the collection.
        /// </summary>
        public List<VmMachineInfo> GetVirtualMachineList(ManagementScope scope, string vmId = null)
        {
            List<VmMachineInfo> lstVm = new List<VmMachineInfo>();
            ManagementObjectCollection managementObjectCollection = null;
            try
            {
                string query = "SELECT * FROM Msvm_ComputerSystem";
                if (!string.IsNullOrEmpty(vmId)) query = "SELECT * FROM Msvm_ComputerSystem WHERE Name=\"" + EscapeWql(vmId) + "\"";
                managementObjectCollection = WmiQuery(scope, query);
                foreach (ManagementObject managementObject in managementObjectCollection)
                {
                    VmMachineInfo item = new VmMachineInfo();
                    item.VMPath = managementObject.Path == null ? "" : managementObject.Path.Path;
                    string vmid = managementObject.Properties["Name"].Value.ToString();
                    item.VmID = vmid;
                    item.EnabledState = WMIVmInfo.ConvertStrToVMState(managementObject.Properties["EnabledState"].Value.ToString()).ToString();
                    item.Name = managementObject.Properties["ElementName"].Value.ToString();
                    item.OSType = "";
                    if (!string.IsNullOrEmpty(vmId))
                    {
                        var infoConfig = GetVirutalMachineConfig(managementObject);
                        item.IpAddress = infoConfig.IpAddress; 
                        item.MacAddress = infoConfig.MacAddress;
                        // Scales the configured startup memory by 1024 * 1024; example: 2048
                        // becomes 2147483648.
                        item.MemoryNum = infoConfig.MemoryStartup * 1024 * 1024;
                        item.CPUNum = (int)infoConfig.ProcessorCount;
                        // GetOS looks up the summary by display name, so two VMs sharing a name
                        // can report each other's guest OS.
                        string os = this.GetOS(scope, item.Name);
                        if (!string.IsNullOrEmpty(os)) item.OSType = os;
                    }
                    lstVm.Add(item);

                }
            }
            finally
            {
                if (managementObjectCollection != null) managementObjectCollection.Dispose();
            }
            return lstVm;
        }

        /// <summary>
        /// Returns the GuestOperatingSystem of the first Msvm_SummaryInformation with the given
        /// ElementName, or "" when there is no match or the value is null.
        /// </summary>
        private string GetOS(ManagementScope scope, string vmName)
        {
            ManagementObjectCollection managementObjectCollection = null;
            try
            {
                managementObjectCollection = WmiQuery(scope, "SELECT * FROM Msvm_SummaryInformation Where ElementName=\"" + EscapeWql(vmName) + "\"");
                string os = "";
                foreach (ManagementObject managementObject in managementObjectCollection)
                {
                    if (managementObject.Properties["GuestOperatingSystem"].Value != null) os = managementObject.Properties["GuestOperatingSystem"].Value.ToString();
                    break;
                }
                return os;
            }
            finally
            {
                if (managementObjectCollection != null) managementObjectCollection.Dispose();
            }
        }
        /// <summary>
        /// Lists every Msvm_ComputerSystem without reading configuration. Caption and Description
        /// may be null and become "". ElementName, EnabledState, Name and Status are required, and
        /// a null in any of them throws. InstanceID is filled with the Name value.
        /// </summary>
        public List<WMIVmInfo> GetVMList(ManagementScope scope)
        {
            List<WMIVmInfo> lstVm = new List<WMIVmInfo>();
            ManagementObjectCollection managementObjectCollection = null;
            try
            {
                string query = "SELECT * FROM Msvm_ComputerSystem";
                managementObjectCollection = WmiQuery(scope, query);
                foreach (ManagementObject managementObject in managementObjectCollection)
                {
                    WMIVmInfo item = new WMIVmInfo();
                    item.VMPath = managementObject.Path == null ? "" : managementObject.Path.Path;
                    string vmid = managementObject.Properties["Name"].Value.ToString();
                    item.Caption = managementObject.Properties["Caption"].Value == null ? "" : managementObject.Properties["Caption"].Value.ToString();
                    item.Description = managementObject.Properties["Description"].Value == null ? "" : managementObject.Properties["Description"].Value.ToString();
                    item.ElementName = managementObject.Properties["ElementName"].Value.ToString();
                    item.EnabledState = Convert.ToUInt16(managementObject.Properties["EnabledState"].Value);
                    item.Name = managementObject.Properties["Name"].Value.ToString();
                    item.Status = managementObject.Properties["Status"].Value.ToString();
                    item.InstanceID = vmid;
                    lstVm.Add(item);
                }
            }
            finally
            {
                if (managementObjectCollection != null) managementObjectCollection.Dispose();
            }

            return lstVm;
        }

        public List<HardDiskPartition> GetDiskListInfo(ManagementScope scope, bool includeNetwork = false)
        {
            List<HardDiskPartition> lstDisk = new List<HardDiskPartition>();

            ManagementObjectCollection managementObjectCollection = null;
            try
            {
                managementObjectCollection = WmiQuery(scope, "select * from win32_logicaldisk");
                if (managementObjectCollection != null && managementObjectCollection.Count > 0)
                {
                    foreach (ManagementObject managementObject in managementObjectCollection)
                    {
                        // Convert.ToInt32 of a null DriveType yields 0, which matches no case, so
                        // such entries are dropped.
                        int num = Convert.ToInt32(managementObject["DriveType"]);
                        switch (num)
                        {
                            case 2:
                            case 3:
                                {
                                    HardDiskPartition item = new HardDiskPartition();
                                    item.FreeSpace = Convert.ToDouble(managementObject["FreeSpace"]);
                                    item.SumSpace = Convert.ToDouble(managementObject["Size"]);
                                    item.PartitionName = managementObject["DeviceID"] == null ? "" : managementObject["DeviceID"].ToString();
                                    item.VolumeName = managementObject["VolumeName"] == null ? "" : managementObject["VolumeName"].ToString();
                                    lstDisk.Add(item);
                                    break;
                                }
                            case 4:
                                {
                                    // 4: Mapped Network Drive
                                    if (includeNetwork)
                                    {
                                        HardDiskPartition item = new HardDiskPartition();
                                        item.FreeSpace = Convert.ToDouble(managementObject["FreeSpace"]);
                                        item.SumSpace = Convert.ToDouble(managementObject["Size"]);
                                        item.PartitionName = managementObject["DeviceID"] == null ? "" : managementObject["DeviceID"].ToString();
                                        item.VolumeName = managementObject["VolumeName"] == null ? "" : managementObject["VolumeName"].ToString();
                                        lstDisk.Add(item);
                                    }
                                    break;
                                }
                        }
                    }
                }
            }
            finally
            {
                if (managementObjectCollection != null) managementObjectCollection.Dispose();
            }

            return lstDisk;
        }

        /// <summary>
        /// Returns FreeSpace of the logical disk whose DeviceID matches exactly, for example "C:".
        /// No match returns 0, the same value a full or media-less drive gives.
        /// </summary>
        public double GetDiskFreeSpace(ManagementScope scope, string deviceID)
        {
            ManagementObjectCollection managementObjectCollection = null;
            try
            {
                managementObjectCollection = WmiQuery(scope, "select * from Win32_LogicalDisk where DeviceID='" + EscapeWql(deviceID) + "'");
                if (managementObjectCollection != null && managementObjectCollection.Count > 0)
                {
                    foreach (ManagementObject managementObject in managementObjectCollection)
                    {
                        return Convert.ToDouble(managementObject["FreeSpace"]);
                    }
                }
            }
            finally
            {
                if (managementObjectCollection != null) managementObjectCollection.Dispose();
            }

            return 0;
        }
        /// <summary>
        /// Starts "cmd.exe /c WinRM quickconfig -q" on the target with a 5-second invoke timeout.
        /// Returns true only when Win32_Process.Create reports "0", which confirms that the process
        /// started, not that WinRM was configured. Exceptions propagate, and the finally disposes
        /// what was created.
        /// </summary>
        public bool WinRMConfig(ManagementScope scope)
        {
            ObjectGetOptions theOptions = new ObjectGetOptions(null, TimeSpan.MaxValue, true);
            ManagementPath thePath = new ManagementPath("Win32_Process");
            ManagementClass mc = null;
            ManagementBaseObject inParams = null;
            ManagementBaseObject outParams = null;
            try
            {
                if (scope.Path.Server == "localhost") mc = new ManagementClass(thePath, theOptions);
                else mc = new ManagementClass(scope, thePath, theOptions);

                inParams = mc.GetMethodParameters("Create");
                // -q makes quickconfig proceed without prompting, which matters because the
                // process has no console to answer from.
                inParams["CommandLine"] = "cmd.exe /c WinRM quickconfig -q";
                InvokeMethodOptions invokeMethodOptions = new InvokeMethodOptions();
                invokeMethodOptions.Timeout = new TimeSpan(0, 0, 0, 5);
                outParams = mc.InvokeMethod("Create", inParams, invokeMethodOptions);
                string resultStr = outParams["Returnvalue"].ToString();
                // The nested conditional maps an empty result to false, "0" to true, and every
                // other code to false.
                if ((string.IsNullOrEmpty(resultStr) ? 0 : resultStr == "0" ? 1 : 0) == 0) return false;
                return true;
            }
            finally
            {
                if (outParams != null) outParams.Dispose();
                if (inParams != null) inParams.Dispose();
                if (mc != null) mc.Dispose();
            }
        }
        /// <summary>
        /// Same flow as WinRMConfig, but starts "powershell.exe enable-psremoting -Force"; true
        /// again only means the process was created.
        /// </summary>
        public bool EnablePSRemote(ManagementScope scope)
        {
            ObjectGetOptions theOptions = new ObjectGetOptions(null, TimeSpan.MaxValue, true);
            ManagementPath thePath = new ManagementPath("Win32_Process");
            ManagementClass mc = null;
            ManagementBaseObject inParams = null;
            ManagementBaseObject outParams = null;
            try
            {
                if (scope.Path.Server == "localhost") mc = new ManagementClass(thePath, theOptions);
                else mc = new ManagementClass(scope, thePath, theOptions);

                inParams = mc.GetMethodParameters("Create");
                inParams["CommandLine"] = "powershell.exe enable-psremoting -Force";
                InvokeMethodOptions invokeMethodOptions = new InvokeMethodOptions();
                invokeMethodOptions.Timeout = new TimeSpan(0, 0, 0, 5);
                outParams = mc.InvokeMethod("Create", inParams, invokeMethodOptions);
                string resultStr = outParams["Returnvalue"].ToString();
                if ((string.IsNullOrEmpty(resultStr) ? 0 : resultStr == "0" ? 1 : 0) == 0) return false;
                return true;
            }
            finally
            {
                if (outParams != null) outParams.Dispose();
                if (inParams != null) inParams.Dispose();
                if (mc != null) mc.Dispose();
            }
        }
        /// <summary>
        /// Returns true immediately when GetServiceStatus reports "Running". Otherwise it binds
        /// win32_service by Name and calls StartService with a 5-second timeout, returning true
        /// only for a "0" result. Exceptions propagate, and a null result object would throw
        /// NullReferenceException.
        /// </summary>
        public bool StartService(string serviceName, ManagementScope scope)
        {
            string state = GetServiceStatus(serviceName, scope);
            if (state == "Running") return true;
            ObjectGetOptions theOptions = new ObjectGetOptions(null, TimeSpan.MaxValue, true);
            // The name sits inside a double-quoted key in the object path, so it is escaped like a
            // WQL literal.
            ManagementPath thePath = new ManagementPath("win32_service.Name=\"" + EscapeWql(serviceName) + "\"");
            ManagementObject mc = null;

            try
            {
                if (scope.Path.Server == "localhost") mc = new ManagementObject(thePath, theOptions);
                else mc = new ManagementObject(scope, thePath, theOptions);
                InvokeMethodOptions invokeMethodOptions = new InvokeMethodOptions();
                invokeMethodOptions.Timeout = new TimeSpan(0, 0, 0, 5);
                ManagementBaseObject outParams = mc.InvokeMethod("StartService", null, invokeMethodOptions);
                string resultStr = outParams["Returnvalue"].ToString();
                outParams.Dispose();
                return resultStr == "0";
            }
            finally
            {
                if (mc != null) mc.Dispose();
            }
        }

        /// <summary>
        /// Returns the State text of the first Win32_Service with the given Name, or "" when none
        /// matches. A null Started or State value throws NullReferenceException.
        /// </summary>
        public string GetServiceStatus(string serviceName, ManagementScope scope)
        {
            string tempState = null;
            ManagementObjectCollection tempObjService =
            WmiQuery(scope, "SELECT * FROM Win32_Service where Name=\"" + EscapeWql(serviceName) + "\"");
            foreach (ManagementObject tempService in
            tempObjService)
            {
                string tempStarted = tempService["Started"].ToString();
                string tempStatus = tempService["State"].ToString();
                return tempStatus;
            }
            if (tempObjService != null) tempObjService.Dispose();
            return "";
        }
        /// <summary>
        /// Rejects names or passwords containing a double quote, then starts "net user" with both
        /// values quoted. True means only that the process was created; net's own success is not
        /// checked. Exceptions give false.
        /// </summary>
        public bool ChangePassword(ManagementScope scope, string _ChangeUserName, string _ChangePassWord)
        {
            if (ContainsQuote(_ChangeUserName) || ContainsQuote(_ChangePassWord)) return false;
            ManagementClass managementClass = null;
            try
            {
                managementClass = GetClass(scope, "Win32_Process");
                ManagementBaseObject methodParameters = managementClass.GetMethodParameters("Create");
                methodParameters["CommandLine"] = "net user \"" + _ChangeUserName + "\" \"" + _ChangePassWord + "\"";
                ManagementBaseObject managementBaseObject = managementClass.InvokeMethod("Create", methodParameters, null);
                if (methodParameters != null) methodParameters.Dispose();
                if (managementBaseObject != null) managementBaseObject.Dispose();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (managementClass != null) managementClass.Dispose();
            }
        }

        /// <summary>
        /// Same as ChangePassword but appends /add to create the account. True again only reflects
        /// process creation, so an existing account still returns true.
        /// </summary>
        public bool AddUser(ManagementScope scope, string _NewUserName, string _NewPassWord)
        {
            if (ContainsQuote(_NewUserName) || ContainsQuote(_NewPassWord)) return false;
            ManagementClass managementClass = null;
            try
            {

                managementClass = GetClass(scope, "Win32_Process");
                ManagementBaseObject methodParameters = managementClass.GetMethodParameters("Create");
                methodParameters["CommandLine"] = "net user \"" + _NewUserName + "\" \"" + _NewPassWord + "\" /add";
                ManagementBaseObject managementBaseObject = managementClass.InvokeMethod("Create", methodParameters, null);
                if (methodParameters != null) methodParameters.Dispose();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (managementClass != null) managementClass.Dispose();
            }
        }

        /// <summary>
        /// Starts "net localgroup" with the group and user quoted and /add. True reflects only
        /// process creation; failures of the create call are logged through LogManager and return
        /// false.
        /// </summary>
        public bool AddUserToGroup(ManagementScope scope, string _UserName, string _GroupName)
        {
            if (ContainsQuote(_UserName) || ContainsQuote(_GroupName)) return false;
            ManagementClass managementClass = null;
            try
            {
                managementClass = GetClass(scope, "Win32_Process");
                ManagementBaseObject methodParameters = managementClass.GetMethodParameters("Create");
                methodParameters["CommandLine"] = "net localgroup \"" + _GroupName + "\" \"" + _UserName + "\" /add ";
                ManagementBaseObject managementBaseObject = managementClass.InvokeMethod("Create", methodParameters, null);
                if (methodParameters != null) methodParameters.Dispose();
                if (managementBaseObject != null) managementBaseObject.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                LogManager.Instance.WriteError("add2grp", "add to " + _GroupName + " grp failed:" + ex.Message);
                return false;
            }
            finally
            {
                if (managementClass != null) managementClass.Dispose();
            }
        }
        /// <summary>
        /// Runs AddUserToGroup for four groups in sequence and returns true without checking any of
        /// the four results. Because each call only starts a process, a missing group does not stop
        /// the later ones.
        /// </summary>
        public bool AddUserToHyperVAdminGroup(ManagementScope scope, string _UserName)
        {
            AddUserToGroup(scope, _UserName, "Administrators");
            AddUserToGroup(scope, _UserName, "Hyper-V Administrators");
            AddUserToGroup(scope, _UserName, "Distributed COM Users");
            AddUserToGroup(scope, _UserName, "Performance Log Users");
            return true;
        }

        /// <summary>
        /// Works on the local file system, not through WMI. It adds a FullControl allow rule for
        /// userName to the folder's ACL. Returns "" on success, "folder not exist." when the folder
        /// is missing, or "ERROR:" plus the message for any exception, such as an account name that
        /// cannot be resolved.
        /// </summary>
        public string AddUserPermission(string folderPath, string userName)
        {
            try
            {
                if (!System.IO.Directory.Exists(folderPath))
                {
                    return "folder not exist.";
                }
                System.IO.DirectoryInfo dInfo = new System.IO.DirectoryInfo(folderPath);
                System.Security.AccessControl.DirectorySecurity dSecurity = dInfo.GetAccessControl();
                System.Security.Principal.NTAccount ntAccount = new System.Security.Principal.NTAccount(userName);
                // ContainerInherit with ObjectInherit and no propagation flags makes the rule
                // apply to the folder, its subfolders and its files at every depth.
                System.Security.AccessControl.FileSystemAccessRule rule = new System.Security.AccessControl.FileSystemAccessRule(
                        ntAccount, System.Security.AccessControl.FileSystemRights.FullControl,
                        System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                        System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow);
                dSecurity.AddAccessRule(rule);
                dInfo.SetAccessControl(dSecurity);
                return "";
            }
            catch (Exception ex)
            {
                return "ERROR:" + ex.Message;
            }
        }

        /// <summary>
        /// Starts commandLine unchanged on the target through Win32_Process.Create and returns ""
        /// once the call returns. It neither waits for the process nor reads its result. Exceptions
        /// are logged through LogManager and returned as "executewmi ex,msg:" plus the message.
        /// </summary>
        public string ExecuteCmd(ManagementScope scope, string commandLine)
        {
            ManagementClass managementClass = null;
            try
            {
                managementClass = GetClass(scope, "Win32_Process");
                ManagementBaseObject methodParameters = managementClass.GetMethodParameters("Create");
                methodParameters["CommandLine"] = commandLine;
                ManagementBaseObject managementBaseObject = managementClass.InvokeMethod("Create", methodParameters, null);
                if (methodParameters != null) methodParameters.Dispose();
                if (managementBaseObject != null) managementBaseObject.Dispose();
                return "";
            }
            catch (Exception ex)
            {
                LogManager.Instance.WriteError("executewmi", "pro:" + ex.Message);
                return "executewmi ex,msg:" + ex.Message;
            }
            finally
            {
                if (managementClass != null) managementClass.Dispose();
            }
        }

        // 转义WQL字符串字面量中的特殊字符
        private static string EscapeWql(string value)
        {
            // Backslashes are doubled first so the backslashes added before quotes are not doubled
            // again. Example: a\b'c becomes a\\b'c and then a\\b\'c. Double quotes get the same
            // prefix, so the value works inside either quoting style. Null stays null.
            if (value == null) return null;
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");
        }

        // 将注册表根键转换为StdRegProv使用的数值
        private static uint GetHiveValue(Microsoft.Win32.RegistryKey key)
        {
            // Matches the key's full Name exactly, so only the root keys listed here map to their
            // own value. HKEY_LOCAL_MACHINE, and any subkey such as "HKEY_CURRENT_USER\Software",
            // falls to the default.
            switch (key.Name)
            {
                case "HKEY_CLASSES_ROOT": return 0x80000000;
                case "HKEY_CURRENT_USER": return 0x80000001;
                case "HKEY_USERS": return 0x80000003;
                case "HKEY_CURRENT_CONFIG": return 0x80000005;
                default: return 0x80000002;
            }
        }

        // 命令行参数中不允许出现双引号
        private static bool ContainsQuote(string value)
        {
            // Null counts as not containing a quote. Only the double quote is checked, since the
            // command lines built above wrap values in double quotes.
            return value != null && value.Contains("\"");
        }

    }
}
