/*
 * Wraps one vSphere virtual machine, identified by its managed object reference, and exposes
 * inventory, snapshot, change-tracking, power and reconfiguration operations through the
 * ServiceUtil connection. The initialisation methods read the name, runtime and config properties
 * (or take them from a preloaded dictionary) into public fields and rebuild m_listDisks; IsValid
 * later reports whether that succeeded by checking that m_strName is set. Snapshot helpers read
 * the VM's "snapshot" property and walk its tree recursively to find, revert or remove snapshots
 * by name or reference. Task operations submit a vSphere task, wait on it through ServiceUtil, and
 * on failure write to the shared CErrorInfo and to CLog or CFunLog structured logs. Restore
 * helpers compare a saved VirtualMachineConfigInfo with the current device list to fill
 * restoreDevices and to build a reconfiguration spec that adds disks absent from the VM.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Linq;
using VMHelper;
using System.Diagnostics;
using VMHelper.Logging;

namespace VMM65
{
    /// <summary>
    /// Shared state spans calls: the public fields hold whatever the most recent initialisation
    /// stored, and m_ErrorInfo keeps the last failure written by any method, since no method here
    /// resets it on success. Callers that need fresh values must run an initialisation method
    /// again.
    /// </summary>
    public class CVirtualMachine : CvmExtention
    {
        /// <summary>
        /// Target of the property reads and VM-level tasks below; snapshot-level tasks use a
        /// snapshot reference instead.
        /// </summary>
        private Vim25Api.ManagedObjectReference m_vmMor;
        /// <summary>
        /// Connection wrapper shared by all calls; several retry paths call Reconnect on it, which
        /// affects every later call made through this instance.
        /// </summary>
        private ServiceUtil m_SvrUtil;
        private Vim25Api.ManagedObjectReference m_hostMor;
        /// <summary>
        /// Filled by BuildResoreDevice and RestoreVmConfig with one CvDevice per disk in the saved
        /// config; each of those methods clears it first, so it reflects only the latest call.
        /// </summary>
        public List<CvDevice> restoreDevices = new List<CvDevice>();
        #region property
        /// <summary>
        /// Set by the initialisation methods and forced back to null when any of them fails, so it
        /// doubles as the validity flag read by IsValid.
        /// </summary>
        public String m_strName;
        public String m_strUuid;
        /// <summary>
        /// The uuid from the VM's config; GetRealUUid combines it with the reference value.
        /// </summary>
        public String m_strRealUuid;
        public String m_strHardwareVersion;
        public String m_strNameFriendly;
        public String m_strNameOS;
        /// <summary>
        /// Cores per socket and total virtual CPUs, copied as reported by the hardware section of
        /// the config.
        /// </summary>
        public int m_iCpuCore;
        public int m_iCpu;
        /// <summary>
        /// These three sizes are all set from the same memoryMB value converted to bytes; none of
        /// them is derived from disk capacity.
        /// </summary>
        public Int64 m_iMemorySize;
        public Int64 m_llSizeAlloc;
        public Int64 m_llSizeReal;
        public String m_strVmFile;
        /// <summary>
        /// Untyped list of CvDisk objects in device-array order, cleared at the start of Initilize
        /// and FastInitilize.
        /// </summary>
        public ArrayList m_listDisks;
        /// <summary>
        /// Created once in the constructor and shared by every method; failure paths overwrite its
        /// content through SetErrorInfo.
        /// </summary>
        private CErrorInfo m_ErrorInfo;
        /// <summary>
        /// Carries the removeChild flag from removeSnapshot(string) into the recursive
        /// DeleteSnapshotInTree, whose signature has no parameter for it.
        /// </summary>
        private bool m_bRemoveSnapChild;
        #endregion

        public CVirtualMachine(Vim25Api.ManagedObjectReference vmMor
            , ServiceUtil svrUtil
            , Vim25Api.ManagedObjectReference hostMor)
            : base(vmMor, svrUtil, hostMor)
        {
            // The same three values are also handed to the base class; copies are kept here for
            // the members of this class.
            m_vmMor = vmMor;
            m_SvrUtil = svrUtil;
            m_hostMor = hostMor;
            m_listDisks = new ArrayList();
            m_ErrorInfo = new CErrorInfo();
        }

        ~CVirtualMachine()
        {
            // Empties the disk list when the object is finalized.
            m_listDisks.Clear();
        }

        public Vim25Api.ManagedObjectReference GetMor()
        {
            return m_vmMor;
        }

        /// <summary>
        /// Same value as GetVmMorValue, exposed as a property.
        /// </summary>
        public string VmId
        {
            get { return m_vmMor.Value; }
        }
        public bool IsValid()
        {
            // A freshly constructed object is invalid until an initialisation method has stored
            // the name; every initialisation failure sets the name back to null, so this turns
            // false again.
            return (m_strName != null);
        }

        public String GetRealUUid()
        {
            // Example: config uuid "abc" and reference "vm-12" give "abc_vm-12", so VMs that share
            // a config uuid still get distinct keys. Before initialisation the uuid is null and
            // the result is "_vm-12".
            return m_strRealUuid + "_" + m_vmMor.Value;
        }
        public String GetUUid()
        {
            // Returns only what SetUUid stored; no initialisation method writes this field.
            return m_strUuid;
        }
        public void SetUUid(String strUuid)
        {
            m_strUuid = strUuid;
        }
        public String GetVmMorValue()
        {
            return m_vmMor.Value;
        }

        public ServiceUtil GetService()
        {
            return m_SvrUtil;
        }

        public Vim25Api.ManagedObjectReference GetHost()
        {
            return m_hostMor;
        }

        public Vim25Api.ManagedObjectReference GetSelf()
        {
            // Returns the same reference as GetMor.
            return m_vmMor;
        }

        public CErrorInfo GetErrorInfo()
        {
            // Returns the shared error object itself, so later failures on this instance change
            // what the caller holds.
            return m_ErrorInfo;
        }

        #region esxi api function

        /**
          * @brief   初始化虚拟机
          */

        public int Initilize()
        {
            // Full initialisation: reload the VM, read name, then runtime (must be connected),
            // then config with retries, then parse hardware and disks. The return value is an
            // EnumError cast to int; only ErrorSuccess means every step finished, and any failure
            // also clears m_strName.
            var err = EnumError.ErrorSuccess;
            // Maps a controller's device key to a short code; it is filled while walking the
            // device array, so a disk gets a non-zero code only when its controller appears
            // earlier in that array.
            Hashtable diskCtlIndex = new Hashtable();
            m_listDisks.Clear();
            // Progress marker updated after each step and appended to the logged error, e.g. "6"
            // means the config was fetched but not yet read.
            string debugErr = "0";
            bool bRetry = false;
            try
            {
                m_strNameFriendly = null;

                // Getting Name.
                // OJO:需要更新config信息
                while (true)
                {
                    try
                    {
                        // Reload asks the server to refresh this VM's state so the following
                        // property reads see current config values.
                        m_SvrUtil.GetSrvConnection()._service.Reload(m_vmMor);
                        break;
                    }
                    catch(Exception ex)
                    {
                        if (!bRetry)
                        {
                            m_SvrUtil.Reconnect();
                            bRetry = true;
                            continue;
                        }
                        else
                        {
                            // The second failure is logged but not thrown, so err stays
                            // ErrorSuccess here.
                            string exErr = "Type: " + ex.GetType().ToString()
                                + ";Message: " + ex.Message.ToString() + ";";
                            CLog.WriteLine(@"Initialize Exsi error! HResult: " +
                                ex.HResult + "; " + exErr);
                            break;
                        }
                    }
                }
                debugErr = "1";

                // Only the "name" property is requested; ocs[0] is indexed directly, so an empty
                // result raises an exception that the outer catch reports as the generic
                // initialisation error.
                Vim25Api.ObjectContent[] ocs = m_SvrUtil.GetObjectProperties(null, m_vmMor
                    , new string[] { "name" });

                Vim25Api.ObjectContent oc = ocs[0];
                debugErr = "2";
                // A missing name sets a specific code before throwing; the catch then records that
                // code with no HResult or detail text.
                if (oc == null
                    || oc.propSet == null
                    || oc.propSet.Length == 0)
                {
                    err = EnumError.ErrorVMGetVMachineName;
                    throw new Exception("Get Virtual Machine Name Faild!");
                }

                Vim25Api.DynamicProperty dp = oc.propSet[0];
                m_strName = (String)dp.val;
                debugErr = "3";
                /*****************************************************************************************/
                // Getting Summary.............because this is ESXi
                // We need to Get Other property such as connection, health......
                // utilize runtime not summary
                // Check VM connect state
                ocs = m_SvrUtil.GetObjectProperties(null, m_vmMor
                    , new string[] { "runtime" });

                oc = ocs[0];
                debugErr = "4";
                if (oc == null
                    || oc.propSet == null
                    || oc.propSet.Length == 0)
                {
                    err = EnumError.ErrorVMGetVMachineConfig;
                    throw new Exception("Get Virtual Machine config Faild!");
                }

                dp = oc.propSet[0];
                var vmInfo = (Vim25Api.VirtualMachineRuntimeInfo)dp.val;
                debugErr = "5";
                // Any connection state other than connected (for example disconnected or orphaned)
                // aborts with ErrorVMBConnectStateAbnormal before config is read.
                if (vmInfo.connectionState != Vim25Api.VirtualMachineConnectionState.connected)
                {
                    err = EnumError.ErrorVMBConnectStateAbnormal;
                    throw new Exception("The connection status of the VM is abnormal!");
                }

                /*****************************************************************************************/
                int loopCount = 0;
                // Check VM config state
                while (true)
                {
                    // The config read is tried up to ten times with a one-second pause after each
                    // failure, so it can wait about nine seconds before the tenth failure
                    // propagates.
                    try
                    {
                        ocs = m_SvrUtil.GetObjectProperties(null, m_vmMor
                            , new string[] { "config" });
                        break;
                    }
                    catch (Exception ex)
                    {
                        loopCount++;
                        // On the tenth failure the exception goes to the outer catch with debugErr
                        // still "5", and is recorded as ErrorVMInitiliazeVMaChine.
                        if (loopCount == 10)
                            throw ex;
                        Thread.Sleep(1000);
                    }
                }

                oc = ocs[0];
                debugErr = "6";
                // An empty property set here gets the same config error code as the runtime check
                // above.
                if (oc == null
                    || oc.propSet == null
                    || oc.propSet.Length == 0)
                {
                    err = EnumError.ErrorVMGetVMachineConfig;
                    throw new Exception("Get Virtual Machine config Faild!");
                }


                dp = oc.propSet[0];
                debugErr = "7";
                var info = (Vim25Api.VirtualMachineConfigInfo)dp.val;
                m_strNameOS = info.guestFullName;
                m_strRealUuid = info.uuid;
                // A missing hardware version becomes an empty string, so callers never see null in
                // this field after a successful run.
                m_strHardwareVersion = info.version ?? string.Empty;

                debugErr = "8";
                // Hardware
                var hardware = info.hardware;
                m_iCpuCore = hardware.numCoresPerSocket;
                m_iCpu = hardware.numCPU;
                // The long cast makes the multiplication 64-bit: 4096 MB becomes 4,294,967,296
                // bytes, which would not fit in an int.
                m_iMemorySize = hardware.memoryMB * (long)(1024 * 1024);
                m_llSizeAlloc = hardware.memoryMB * (long)(1024 * 1024);
                m_llSizeReal = hardware.memoryMB * (long)(1024 * 1024);
                // The datastore path of the VM's configuration file, e.g. "[ds1] vm1/vm1.vmx";
                // GetVirtualMachineFilePath derives its folder from the same property.
                m_strVmFile = info.files.vmPathName;

                debugErr = "9";
                var devices = hardware.device;

                if (devices.Length > 0)
                {
                    int iDiskIndex = 0;
                    // Single pass over all devices: disks become CvDisk entries while disk
                    // controllers are recorded in diskCtlIndex for the disks that follow them.
                    foreach (var device in devices)
                    {
                        // Exact type comparison, so only objects whose runtime type is VirtualDisk
                        // itself are treated as disks.
                        if (device.GetType() == typeof(Vim25Api.VirtualDisk))
                        {
                            debugErr = "10";
                            Vim25Api.VirtualDisk disk = (Vim25Api.VirtualDisk)device;
                            CvDisk oDisk = null;

                            debugErr = "11";
                            string sMode = "";
                            // OJO:ESXi不给VM权限的话，不能读取VMDK
                            // https://communities.vmware.com/thread/491772
                            // Please check either you are using the vCenter login or able to see the VMDK
                            //  Files before you used the vsphere.

                            if (device.backing.GetType() == typeof(Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo))
                            {
                                debugErr = "12";

                                Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo diskRDM
                                    = (Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo)device.backing;
                                sMode = diskRDM.diskMode;
                                string sChangeId = diskRDM.changeId;

                                string guid = diskRDM.uuid;
                                // Disk ids count disks in array order across all controllers: the
                                // first disk is "Disk0", the second "Disk1", and so on.
                                string controllerId = "Disk" + iDiskIndex;
                                string fileName = diskRDM.fileName;
                                short ctlType = 0;
                                // Both sizes are the full provisioned capacity; no allocated or
                                // used size is read here.
                                Int64 storageSize = disk.capacityInBytes;
                                Int64 diskUsedSize = disk.capacityInBytes;
                                if (diskCtlIndex.ContainsKey(disk.controllerKey))
                                {
                                    // A controller not yet seen, or of a type without an entry,
                                    // leaves ctlType at 0.
                                    ctlType = (short)diskCtlIndex[disk.controllerKey];
                                }
                                oDisk = new CvDisk(guid, controllerId, fileName, ctlType, storageSize, diskUsedSize, sChangeId);
                                // Stores the backing class name, e.g.
                                // "VirtualDiskRawDiskMappingVer1BackingInfo", so callers can tell
                                // mapped disks from flat ones.
                                oDisk.m_strBackingType = device.backing == null ? string.Empty : device.backing.GetType().Name;

                            }
                            else
                            {
                                debugErr = "13";
                                Vim25Api.VirtualDiskFlatVer2BackingInfo diskFlat =
                                    (Vim25Api.VirtualDiskFlatVer2BackingInfo)device.backing;
                                sMode = diskFlat.diskMode;
                                string sChangeId = diskFlat.changeId;

                                string guid = diskFlat.uuid;
                                string controllerId = "Disk" + iDiskIndex;
                                string fileName = diskFlat.fileName;
                                short ctlType = 0;
                                Int64 storageSize = disk.capacityInBytes;
                                Int64 diskUsedSize = disk.capacityInBytes;
                                if (diskCtlIndex.ContainsKey(disk.controllerKey))
                                {
                                    ctlType = (short)diskCtlIndex[disk.controllerKey];
                                }
                                oDisk = new CvDisk(guid, controllerId, fileName, ctlType, storageSize, diskUsedSize, sChangeId);
                                oDisk.m_strBackingType = device.backing == null ? string.Empty : device.backing.GetType().Name;
                                // 不需要从extraConfig里面去读取changeId，只需要有就可以了
                                // 下次通过ChangeId获取差异数据时，可以使用这个值
                            }

                            // Both independent modes mark the disk independent; vSphere snapshots
                            // do not capture independent disks, and any other mode such as
                            // "persistent" clears the flag.
                            if (sMode.Equals("independent_persistent") || sMode.Equals("independent_nonpersistent"))
                            {
                                oDisk.Independent = true;
                            }
                            else
                            {
                                oDisk.Independent = false;
                            }
                            // The list keeps the order of disks in the device array, matching the
                            // "DiskN" ids.
                            m_listDisks.Add(oDisk);

                            iDiskIndex++;
                            debugErr = "14";
                        }
                        // count virtual controller ahead of disk
                        else if (device.GetType() == typeof(Vim25Api.VirtualLsiLogicController)
                            || typeof(Vim25Api.VirtualLsiLogicSASController) == device.GetType())
                        {
                            diskCtlIndex.Add(device.key, (short)3);
                        }
                        else if (typeof(Vim25Api.VirtualIDEController) == device.GetType()
                             || typeof(Vim25Api.VirtualSATAController) == device.GetType()
                             || typeof(Vim25Api.VirtualAHCIController) == device.GetType())
                        {
                            diskCtlIndex.Add(device.key, (short)1);
                        }
                        else if (typeof(Vim25Api.ParaVirtualSCSIController) == device.GetType())
                        {
                            diskCtlIndex.Add(device.key, (short)2);
                        }
                        debugErr = "15";
                    }
                }

            }
            catch (Exception ex)
            {
                // Name is cleared first so IsValid turns false whatever the cause; then the branch
                // chooses between an explicitly set code and the generic code with exception
                // details.
                m_strName = null;
                if (err != EnumError.ErrorSuccess)
                {
                    m_ErrorInfo.SetErrorInfo((int)err, 0, "");
                    CLog.WriteLine("Initiliaze Virtual Machine error! debugErr:" + debugErr + "; Message: " + ex.Message);
                }
                else
                {
                    // Unexpected exceptions, such as casts or null fields, are all reported under
                    // ErrorVMInitiliazeVMaChine with type, message and debugErr in the detail
                    // text.
                    err = EnumError.ErrorVMInitiliazeVMaChine;
                    string exErr = "Type: " + ex.GetType().ToString() + "; Message: " + ex.Message.ToString()
                        + ";debugErr:" + debugErr;
                    m_ErrorInfo.SetErrorInfo((int)err, ex.HResult, exErr);
                    CLog.WriteLine(@"Initiliaze Virtual Machine error!  HResult: " +
                        ex.HResult + "; " + exErr);
                }
            }

            return (int)err;
        }

        /**
         * @brief   初始化虚拟机（只获取名称）
         */

        public int InitilizeTiny()
        {
            // Light initialisation that reads only the name; other fields and the disk list keep
            // whatever earlier calls stored.
            var err = EnumError.ErrorSuccess;
            Hashtable diskCtlIndex = new Hashtable();
            try
            {
                // Getting Name.
                // OJO:需要更新config信息
                try
                {
                    // Reload is tried once without reconnecting, and its failure is only logged.
                    m_SvrUtil.GetSrvConnection()._service.Reload(m_vmMor);
                }
                catch (Exception ex)
                {
                    string exErr = "Type: " + ex.GetType().ToString()
                        + ";Message: " + ex.Message.ToString() + ";";
                    CLog.WriteLine(@"Initialize Exsi error! HResult: " +
                        ex.HResult + "; " + exErr);
                }
                
                Vim25Api.ObjectContent[] ocs = m_SvrUtil.GetObjectProperties(null, m_vmMor
                    , new string[] { "name" });

                Vim25Api.ObjectContent oc = ocs[0];
                // Same empty-result rule as the full initialisation: a missing name yields
                // ErrorVMGetVMachineName.
                if (oc == null
                    || oc.propSet == null
                    || oc.propSet.Length == 0)
                {
                    err = EnumError.ErrorVMGetVMachineName;
                    throw new Exception("Get Virtual Machine Name Faild!");
                }

                Vim25Api.DynamicProperty dp = oc.propSet[0];
                m_strName = (String)dp.val;
                /*****************************************************************************************/

            }
            catch (Exception ex)
            {
                // Any failure clears the name, so IsValid reports false even if earlier
                // initialisation had succeeded.
                m_strName = null;
                if (err != EnumError.ErrorSuccess)
                {
                    m_ErrorInfo.SetErrorInfo((int)err, 0, "");
                    CLog.WriteLine("Initiliaze Virtual Machine error!  Message: " + ex.Message);
                }
                else
                {
                    err = EnumError.ErrorVMInitiliazeVMaChine;
                    string exErr = "Type: " + ex.GetType().ToString() + "; Message: " + ex.Message.ToString()
                        + ";";
                    m_ErrorInfo.SetErrorInfo((int)err, ex.HResult, exErr);
                    CLog.WriteLine(@"Initiliaze Virtual Machine error!  HResult: " +
                        ex.HResult + "; " + exErr);
                }
            }

            return (int)err;
        }

        /**
         * @brief   初始化虚拟机（不读取磁盘信息）
         */

        public int FastInitilize()
        {
            // Reads "config" and "name" in one request and fills the scalar fields without parsing
            // disks; it skips the reload and the connection-state check. Because the disk list is
            // cleared, m_listDisks is empty after this call.
            var err = EnumError.ErrorSuccess;
            Hashtable diskCtlIndex = new Hashtable();
            m_listDisks.Clear();
            // debugErr stays "0" throughout, so logs from this method always show "0".
            string debugErr = "0";
            bool bRetry = false;
            try
            {
                m_strNameFriendly = null;

                Vim25Api.ObjectContent[] ocs = m_SvrUtil.GetObjectProperties(null, m_vmMor
                    , new string[] { "config", "name" });

                Vim25Api.ObjectContent oc = ocs[0];
                if (oc == null
                    || oc.propSet == null
                    || oc.propSet.Length != 2)
                {
                    err = EnumError.ErrorVMGetVMachineName;
                    throw new Exception("Get Virtual Machine Name Faild!");
                }

                // Properties are matched by name, since the order in the property set is not
                // relied on.
                for (int i = 0; i < oc.propSet.Length; i++)
                {
                    Vim25Api.DynamicProperty dp = oc.propSet[i];
                    if (dp.name == "name")
                    {
                        m_strName = (String)dp.val;
                    }

                    if (dp.name == "config")
                    {
                        /*****************************************************************************************/
                        var info = (Vim25Api.VirtualMachineConfigInfo)dp.val;
                        m_strNameOS = info.guestFullName;
                        m_strRealUuid = info.uuid;
                        m_strHardwareVersion = info.version ?? string.Empty;
                        m_strVmFile = info.files.vmPathName;

                        // Hardware
                        var hardware = info.hardware;
                        m_iCpuCore = hardware.numCoresPerSocket;
                        m_iCpu = hardware.numCPU;
                        m_iMemorySize = hardware.memoryMB * (long)(1024 * 1024);
                        m_llSizeAlloc = hardware.memoryMB * (long)(1024 * 1024);
                        m_llSizeReal = hardware.memoryMB * (long)(1024 * 1024);
                    }
                }

            }
            catch (Exception ex)
            {
                m_strName = null;
                if (err != EnumError.ErrorSuccess)
                {
                    m_ErrorInfo.SetErrorInfo((int)err, 0, "");
                    CLog.WriteLine("Initiliaze Virtual Machine error! debugErr:" + debugErr + "; Message: " + ex.Message);
                }
                else
                {
                    err = EnumError.ErrorVMInitiliazeVMaChine;
                    string exErr = "Type: " + ex.GetType().ToString() + "; Message: " + ex.Message.ToString()
                        + ";debugErr:" + debugErr;
                    m_ErrorInfo.SetErrorInfo((int)err, ex.HResult, exErr);
                    CLog.WriteLine(@"Initiliaze Virtual Machine error!  HResult: " +
                        ex.HResult + "; " + exErr);
                }
            }

            return (int)err;
        }

        public int Update()
        {
            // Returns ErrorSuccess without contacting the server.
            var err = EnumError.ErrorSuccess;
            return (int)err;
        }

        /// <summary>
        /// Check VM CBT Status.
        /// </summary>
        /// <returns></returns>
        public bool isEnableChangeTracked()
        {
            bool isEnable;
            // A failed read and a disabled flag both give false; use TryGetChangeTrackingEnabled
            // to tell them apart.
            return TryGetChangeTrackingEnabled(out isEnable) && isEnable;
        }

        /// <summary>
        /// Read the actual changeTrackingEnabled value while preserving the SDK's unspecified state.
        /// A missing config property raises an exception instead of being reported as disabled.
        /// </summary>
        /// <returns>The CBT state; unknown when the SDK did not specify it.</returns>
        internal EsxiCbtState ReadChangeTrackingState()
        {
            // Unlike TryGetChangeTrackingEnabled, exceptions from the property read are not caught
            // and reach the caller.
            var ocs = m_SvrUtil.GetObjectProperties(null, m_vmMor, new string[] { "config" });
            var config = ocs != null && ocs.Length > 0 && ocs[0] != null
                && ocs[0].propSet != null && ocs[0].propSet.Length > 0
                && ocs[0].propSet[0] != null
                ? ocs[0].propSet[0].val as Vim25Api.VirtualMachineConfigInfo : null;
            if (config == null) throw new InvalidOperationException("CBT configuration was not returned.");
            // Example: changeTrackingEnabledSpecified false gives Unknown whatever
            // changeTrackingEnabled holds; otherwise true gives Enabled and false Disabled.
            return !config.changeTrackingEnabledSpecified ? EsxiCbtState.Unknown
                : config.changeTrackingEnabled ? EsxiCbtState.Enabled : EsxiCbtState.Disabled;
        }

        /// <summary>
        /// Returns whether the flag could be read and puts the flag in isEnable, which is false on
        /// every failure path. Missing data returns false without touching m_ErrorInfo; exceptions
        /// are logged and recorded as ErrorVMIsEnableChangeBlock.
        /// </summary>
        public bool TryGetChangeTrackingEnabled(out bool isEnable)
        {
            isEnable = false;
            try
            {
                var ocs = m_SvrUtil.GetObjectProperties(null, m_vmMor
                    , new string[] { "config" });
                if (ocs == null || ocs.Length == 0)
                {
                    return false;
                }

                var oc = ocs[0];
                if (oc == null
                    || oc.propSet == null
                    || oc.propSet.Length == 0)
                {
                    return false;
                }

                var dp = oc.propSet[0];
                var config = dp == null ? null : dp.val as Vim25Api.VirtualMachineConfigInfo;
                if (config == null)
                {
                    return false;
                }

                // The Specified flag is not checked here, so an unspecified state is reported as
                // the value the object holds.
                isEnable = config.changeTrackingEnabled;
                return true;
            }
            catch (Exception ex)
            {
                string exErr = "Type: " + ex.GetType().ToString() + "; Message: " + ex.Message.ToString() + ";";
                CLog.WriteLine(@"Initiliaze Virtual Machine error!  HResult: " +
                    ex.HResult + "; " + exErr);
                m_ErrorInfo.SetErrorInfo((int)EnumError.ErrorVMIsEnableChangeBlock, ex.HResult, exErr);
                return false;
            }
        }

        /// <summary>
        /// Retrieve the VirtualMachine config through the SDK.
        /// </summary>
        public bool TryGetConfigInfo(out Vim25Api.VirtualMachineConfigInfo config)
        {
            // config is null on every false return; missing data returns false silently, while
            // exceptions record ErrorVMReconfigure with type name and message.
            config = null;
            try
            {
                var ocs = m_SvrUtil.GetObjectProperties(null, m_vmMor, new string[] { "config" });
                if (ocs == null || ocs.Length == 0 || ocs[0] == null
                    || ocs[0].propSet == null || ocs[0].propSet.Length == 0)
                {
                    return false;
                }

                // A value of another type becomes null through the cast, so the method then
                // returns false.
                config = ocs[0].propSet[0].val as Vim25Api.VirtualMachineConfigInfo;
                return config != null;
            }
            catch (Exception ex)
            {
                m_ErrorInfo.SetErrorInfo((int)EnumError.ErrorVMReconfigure, ex.HResult,
                    ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Submit a reconfiguration task and wait for it.
        /// </summary>
        /// <param name="spec">The vSphere configuration change.</param>
        /// <returns>The task result text from the service.</returns>
        public string ReconfigureAndWait(Vim25Api.VirtualMachineConfigSpec spec)
        {
            // Returns the wait text unchanged and records nothing in m_ErrorInfo; exceptions from
            // submission or waiting propagate to the caller.
            var task = m_SvrUtil.GetSrvConnection()._service.ReconfigVM_Task(m_vmMor, spec);
            return m_SvrUtil.WaitForTask(task, false);
        }

        /// <summary>
        /// Structured variant of reconfiguration: each outcome becomes a PaidSdkTaskResult and is
        /// logged through LogReconfigureResult before returning. Paths are a missing task
        /// reference, a successful wait, a failed wait, or an exception during submission or
        /// waiting.
        /// </summary>
        internal PaidSdkTaskResult ReconfigureAndWaitResult(Vim25Api.VirtualMachineConfigSpec spec, string operation, int taskId)
        {
            // Lets the catch block tell a submission error from an error while waiting for an
            // already submitted task.
            bool taskSubmitted = false;
            Vim25Api.ManagedObjectReference task = null;
            VsphereTaskWaitResult taskWaitResult = null;
            try
            {
                task = m_SvrUtil.GetSrvConnection()._service.ReconfigVM_Task(m_vmMor, spec);
                if (task == null)
                {
                    // A null task reference is treated as a failure; this path writes CFunLog
                    // records but leaves m_ErrorInfo unchanged.
                    taskWaitResult = VsphereTaskWaitResult.Failed("missing-task", "ReconfigVM_Task returned no task reference.");
                    CFunLog.SetFailureStep(V3StructuredLog.Restore.Completed("device-reconcile", "failed", 4218, operation: "VimPortType.ReconfigVM_Task", message: "ReconfigVM_Task returned no task reference."));
                    CFunLog.RecordFailure("VimPortType.ReconfigVM_Task", 4218, "ReconfigVM_Task returned no task reference.", "MissingTaskReference", CFunLog.Args(CFunLog.Mask, CFunLog.Mask));
                    var missing = PaidSdkTaskResult.Failed(operation, "MissingTaskReference", "ReconfigVM_Task returned no task reference.", 4218);
                    LogReconfigureResult(missing, taskId, task, taskWaitResult);
                    return missing;
                }
                taskSubmitted = true;
                taskWaitResult = m_SvrUtil.WaitForTaskResult(task, VsphereTaskWaitOptions.ForReconfigureVm());
                if (taskWaitResult != null && taskWaitResult.Success)
                {
                    var success = PaidSdkTaskResult.Succeeded(operation);
                    LogReconfigureResult(success, taskId, task, taskWaitResult);
                    return success;
                }

                string raw = taskWaitResult == null
                    ? "vSphere task observation returned no result."
                    : taskWaitResult.ToDiagnosticText();
                // The error code prefers the fault type, then the exception type: FaultType
                // "InvalidDeviceSpec" gives "InvalidDeviceSpec", both empty give
                // "UnknownTaskFault", and a null wait result gives "MissingTaskWaitResult".
                string errorCode = taskWaitResult == null
                    ? "MissingTaskWaitResult"
                    : !string.IsNullOrWhiteSpace(taskWaitResult.FaultType)
                        ? taskWaitResult.FaultType
                        : !string.IsNullOrWhiteSpace(taskWaitResult.ExceptionType)
                            ? taskWaitResult.ExceptionType
                            : "UnknownTaskFault";
                // Falls back to the diagnostic text when the wait result carries no error message.
                string error = taskWaitResult != null && !string.IsNullOrWhiteSpace(taskWaitResult.ErrorMessage)
                    ? taskWaitResult.ErrorMessage
                    : raw;
                CFunLog.SetFailureStep(V3StructuredLog.Restore.Completed("device-reconcile", "failed", 4218, operation: "VimPortType.ReconfigVM_Task", message: error));
                CFunLog.RecordFailure("ServiceUtil.WaitForTask", 4218, raw, errorCode + ": " + error, CFunLog.Args(CFunLog.Mask));
                // Task failures are recorded with HResult 0 and the combined "code: message" text.
                m_ErrorInfo.SetErrorInfo((int)EnumError.ErrorVMReconfigure, 0, errorCode + ": " + error);
                var failed = PaidSdkTaskResult.Failed(operation, errorCode, error, 4218);
                LogReconfigureResult(failed, taskId, task, taskWaitResult);
                return failed;
            }
            catch (Exception ex)
            {
                // A wait result set before the exception is kept; otherwise it is made up from the
                // exception, marked as an observation failure only when the task had been
                // submitted.
                if (taskWaitResult == null)
                {
                    taskWaitResult = taskSubmitted
                        ? VsphereTaskWaitResult.ObservationFailed(ex)
                        : VsphereTaskWaitResult.Failed("submission-error", ex.Message);
                }
                string failStep = taskSubmitted ? "ServiceUtil.WaitForTask" : "VimPortType.ReconfigVM_Task";
                // An exception with HResult 0 is logged with 4218 in its place.
                CFunLog.SetFailureStep(V3StructuredLog.Restore.Completed("device-reconcile", "failed", ex.HResult == 0 ? 4218 : ex.HResult, operation: failStep, message: ex.Message));
                CFunLog.RecordFailure(failStep, ex.HResult == 0 ? 4218 : ex.HResult,
                    ex.Message, ex.GetType().Name + ": " + ex.Message, taskSubmitted ? CFunLog.Args(CFunLog.Mask) : CFunLog.Args(CFunLog.Mask, CFunLog.Mask));
                m_ErrorInfo.SetErrorInfo((int)EnumError.ErrorVMReconfigure, ex.HResult,
                    ex.GetType().Name + ": " + ex.Message);
                // The returned result carries the exception type name as its code and 4218 as its
                // numeric error, whatever the exception's HResult.
                var failed = PaidSdkTaskResult.Failed(operation, ex.GetType().Name, ex.Message, 4218);
                LogReconfigureResult(failed, taskId, task, taskWaitResult);
                return failed;
            }
        }

        private static void LogReconfigureResult(PaidSdkTaskResult result, int taskId,
            Vim25Api.ManagedObjectReference task, VsphereTaskWaitResult taskWaitResult)
        {
            // A null result is logged with an empty operation and code 4218; failed results also
            // get a CFunLog return record.
            CLog.WriteLine(FormatReconfigureTaskLog(result == null ? string.Empty : result.Operation,
                taskId, task, taskWaitResult, result == null ? 4218 : result.ErrorCode));
            if (result != null && !result.Success)
            {
                CFunLog.RecordReturn("ReconfigureAndWaitResult", result.ErrorCode, CFunLog.Args(CFunLog.Mask,
                    "Operation:" + result.Operation, CFunLog.Mask));
            }
        }

        internal static string FormatReconfigureTaskLog(string businessOperation, int taskId,
            Vim25Api.ManagedObjectReference task, VsphereTaskWaitResult taskWaitResult, int errorCode)
        {
            // Missing values get placeholders: "*" for no task reference and "unknown" for no wait
            // result.
            var fields = new List<V3LogField>
            {
                V3LogField.Value("businessOperation", businessOperation ?? string.Empty), V3LogField.Value("task", taskId),
                V3LogField.Value("sdkTask", task == null ? "*" : task.Value),
                V3LogField.Value("sdkState", taskWaitResult == null ? "unknown" : taskWaitResult.State)
            };
            AddReconfigureFaultFields(fields, taskWaitResult);
            // An error code of 0 marks success: the line is logged as "success" with no message,
            // otherwise as "failed" with the wait result's error message.
            bool c = errorCode == 0;
            return V3StructuredLog.Restore.Completed("device-reconcile", c ? "success" : "failed", c ? 0 : errorCode,
                operation: "VimPortType.ReconfigVM_Task", fields: fields,
                message: !c && taskWaitResult != null ? taskWaitResult.ErrorMessage : null).ToString();
        }

        private static void AddReconfigureFaultFields(ICollection<V3LogField> fields, VsphereTaskWaitResult taskWaitResult)
        {
            // Fields are added only when present, so a successful or empty result adds nothing.
            if (taskWaitResult == null) return;
            if (taskWaitResult.HResult != 0)
            {
                // The HResult is printed as unsigned eight-digit hex: -2146233088 becomes
                // "0x80131500".
                fields.Add(V3LogField.Value("sdkHResult", "0x" + ((uint)taskWaitResult.HResult).ToString("X8")));
            }
            if (!string.IsNullOrWhiteSpace(taskWaitResult.FaultType))
            {
                fields.Add(V3LogField.Value("faultType", taskWaitResult.FaultType));
            }
            // For an InvalidDeviceSpec fault the deviceIndex from the fault is logged, pointing at
            // the device change the server rejected.
            var invalidDevice = taskWaitResult.Fault as Vim25Api.InvalidDeviceSpec;
            if (invalidDevice != null)
            {
                fields.Add(V3LogField.Value("deviceIndex", invalidDevice.deviceIndex));
            }
            var invalidConfig = taskWaitResult.Fault as Vim25Api.InvalidVmConfig;
            if (invalidConfig != null && !string.IsNullOrWhiteSpace(invalidConfig.property))
            {
                fields.Add(V3LogField.Value("faultProperty", invalidConfig.property));
            }
            if (!string.IsNullOrWhiteSpace(taskWaitResult.ExceptionType))
            {
                fields.Add(V3LogField.Value("exceptionType", taskWaitResult.ExceptionType));
            }
            if (!string.IsNullOrWhiteSpace(taskWaitResult.RootExceptionType))
            {
                fields.Add(V3LogField.Value("rootExceptionType", taskWaitResult.RootExceptionType));
            }
        }

        /**
         * @fn  public void CheckAndOpenQuiescedSnapshots()
         *
         * @brief   检查虚拟机snapshot.disabled是否为true
         */
        public void CheckAndOpenQuiescedSnapshots()
        {
            // Reads the config and scans extraConfig for "snapshot.disabled" set to "true" in any
            // letter case; read errors are logged and swallowed, so nothing reaches the caller.
            bool isEnabled = false;
            try
            {
                var ocs = m_SvrUtil.GetObjectProperties(null, m_vmMor
                    , new string[] { "config" });

                // ocs[0] is indexed directly; an empty result throws into the catch below.
                var oc = ocs[0];
                if (oc == null
                    || oc.propSet == null
                    || oc.propSet.Length == 0)
                {
                    return;
                }

                var dp = oc.propSet[0];
                var info = (Vim25Api.VirtualMachineConfigInfo)dp.val;
                if (info != null
                    && info.extraConfig != null)
                {
                    foreach (var pair in info.extraConfig)
                    {
                        // pair.value is converted with ToString and lowered, so "TRUE" and "True"
                        // match as well.
                        if (pair.key == "snapshot.disabled"
                            && pair.value.ToString().ToLower() == "true")
                        {
                            return;
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                string exErr = "Type: " + ex.GetType().ToString() + "; Message: " + ex.Message.ToString() + ";";
                CLog.WriteLine(@"Initiliaze Virtual Machine error!  HResult: " +
                    ex.HResult + "; " + exErr);
                return;
            }
        }

        /**
             * @fn  public string GetVirtualMachineFilePath()
             *
             * @brief   获取虚拟机文件目录
             */
        public string GetVirtualMachineFilePath()
        {
            // Returns the folder of the VM's configuration file, or null when the config is
            // missing or any step fails.
            string filePath = null;
            try
            {
                var ocs = m_SvrUtil.GetObjectProperties(null, m_vmMor
                    , new string[] { "config" });

                var oc = ocs[0];
                if (oc == null
                    || oc.propSet == null
                    || oc.propSet.Length == 0)
                {
                    return null;
                }

                var dp = oc.propSet[0];
                var info = (Vim25Api.VirtualMachineConfigInfo)dp.val;

                // Example: "[ds1] vm1/vm1.vmx" gives "[ds1] vm1". A path without '/' makes
                // LastIndexOf return -1, Substring throws, and the method logs and returns null.
                filePath = info.files.vmPathName.Substring(0, info.files.vmPathName.LastIndexOf('/'));
            }
            catch (Exception ex)
            {
                string exErr = "Type: " + ex.GetType().ToString() + "; Message: " + ex.Message.ToString() + ";";
                CLog.WriteLine(@"Initiliaze Virtual Machine error!  HResult: " +
                    ex.HResult + "; " + exErr);
            }

            return filePath;
        }

        #region All operations for snapshot
        /// <summary>
        /// Create a snapshot of the VM.
        /// </summary>
        /// <param name="snapshotName"></param>
        /// <param name="desc"></param>
        /// <param name="bquisce"></param>
        /// <returns></returns>
        public Vim25Api.ManagedObjectReference create_snapshot(string snapshotName, string desc
            , bool bquisce = true)
        {
            // Makes up to ten attempts and returns the new snapshot's reference, or null when
            // every attempt fails. memory is false, so the VM's memory state is not saved in the
            // snapshot.
            Vim25Api.ManagedObjectReference returnValue = null;

            bool memory = false;
            Vim25Api.ManagedObjectReference task = null;
            int nErrdd = 0;
            bool bRetry = false;
            // Each pass submits the task, waits, and either reads the result and stops or records
            // the failure and tries again after two seconds.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    task = m_SvrUtil.GetSrvConnection()._service.CreateSnapshot_Task(m_vmMor,
                        snapshotName,
                        desc,
                        memory,
                        bquisce);
                }
                catch (Exception e)
                {
                    // bRetry is never reset, so only the first submission exception of the whole
                    // call leads to a reconnect; any later one records ErrorVMCreateSnapshot and
                    // ends the loop with null.
                    if (!bRetry)
                    {
                        m_SvrUtil.Reconnect();
                        bRetry = true;
                        continue;
                    }
                    else
                    {
                        string exErr = "[Cvmm.create_snapshot] Type: " + e.GetType().ToString()
                            + "; Message: " + e.Message.ToString() + ";";
                        m_ErrorInfo.SetErrorInfo((int)EnumError.ErrorVMCreateSnapshot, e.HResult,exErr);
                        CLog.WriteLine(@"[Cvmm.create_snapshot] CreateSnapshot_Task error! HResult" +
                            e.HResult + "; " + exErr);
                        break;
                    }
                }
                string result = m_SvrUtil.WaitForTask(task, false);
                // Only the exact text "sucess" from WaitForTask counts as success; any other text
                // is treated as a failure message.
                if (result.Equals("sucess"))
                {
                    Vim25Api.TaskInfo info = null;
                    // Be sure the task finished.
                    Vim25Api.ObjectContent[] taskOCList2 = m_SvrUtil.GetObjectProperties(null, task
                        , new string[] { "info" });
                    if (taskOCList2 != null && taskOCList2.Length != 0)
                    {
                        Vim25Api.ObjectContent tempTaskOC2 = taskOCList2[0];
                        Vim25Api.DynamicProperty[] taskDynaProps2 = tempTaskOC2.propSet;
                        if (taskDynaProps2 != null && taskDynaProps2.Length != 0)
                        {
                            info = (Vim25Api.TaskInfo)taskDynaProps2[0].val;
                        }

                        // For CreateSnapshot_Task, TaskInfo.result is the reference of the new
                        // snapshot, which is what this method returns.
                        returnValue = (Vim25Api.ManagedObjectReference)info.result;
                        if (returnValue == null)
                        {
                            // If the result is not yet filled in, the task info is read once more
                            // after two seconds; a second null leaves the return value null.
                            Thread.Sleep(2000);
                            taskOCList2 = m_SvrUtil.GetObjectProperties(null, task
                                        , new string[] { "info" });

                            if (taskOCList2 != null && taskOCList2.Length != 0)
                            {
                                tempTaskOC2 = taskOCList2[0];
                                taskDynaProps2 = tempTaskOC2.propSet;
                                if (taskDynaProps2 != null && taskDynaProps2.Length != 0)
                                {
                                    info = (Vim25Api.TaskInfo)taskDynaProps2[0].val;
                                }

                                returnValue = (Vim25Api.ManagedObjectReference)info.result;
                                if (returnValue == null)
                                {
                                    nErrdd = (int)EnumError.ErrorVMCreateSnapshot;
                                }
                            }
                        }
                        
                    }
                    break;
                }
                else
                {
                    // A quiescing failure switches quiescing off for the remaining attempts: the
                    // first attempt with bquisce true fails with that message, the next one runs
                    // with false.
                    if (result.Contains("An error occurred while quiescing the virtual machine"))//还原点创建不成功并且提示错误信息为“虚拟机安静化时出现错误”，则说明虚机上无vmtools权限，通过quisce参数重建还原点
                    {
                        bquisce = false;
                    }
                    // Each failed attempt overwrites m_ErrorInfo, so after ten failures it holds
                    // the last task message.
                    m_ErrorInfo.SetErrorInfo((int)EnumError.ErrorVMCreateSnapshot, 0, "[Cvmm.create_snapshot] " + result);
                    CLog.WriteLine("[Cvmm.create_snapshot] VirtualMachine " + m_strName + ": " + snapshotName + " cannot be Created." + result);
                    Thread.Sleep(2000);
                }
                
            }

            return returnValue;
        }

        public Vim25Api.VirtualMachineSnapshotInfo listSnapshot()
        {
            // Returns null both when the VM has no snapshots and when the read returns nothing;
            // the two cases log different messages. Exceptions propagate to the caller.
            Vim25Api.VirtualMachineSnapshotInfo snapInfo = null;
            Vim25Api.ObjectContent[] taskOCList = m_SvrUtil.GetObjectProperties(null, m_vmMor
                                , new string[] { "snapshot" });
            if (taskOCList != null && taskOCList.Length != 0)
            {
                Vim25Api.ObjectContent tempTaskOC = taskOCList[0];
                Vim25Api.DynamicProperty[] taskDynaProps = tempTaskOC.propSet;
                if (taskDynaProps != null && taskDynaProps.Length != 0)
                {
                    snapInfo = (Vim25Api.VirtualMachineSnapshotInfo)taskDynaProps[0].val;
                }
                else
                {
                    CLog.WriteLine("VirtualMachine " + m_strName + ": No Snapshots found");
                    return null;
                }
            }
            else
            {
                CLog.WriteLine("VirtualMachine " + m_strName + ": listSnapshot Faild!");
                return null;
            }

            return snapInfo;
        }

        public bool revertSnapshot(string snapshotName)
        {
            // suppressPowerOff false lets the revert change the VM's power state to match the
            // snapshot.
            bool suppressPowerOff = false;
            // The name is resolved by a depth-first search, so with duplicate names the first
            // match in that order is reverted.
            Vim25Api.ManagedObjectReference snapmor = getSnapshotReference(snapshotName);
            if (snapmor != null)
            {
                // The host argument is null, so no host is chosen by this call.
                Vim25Api.ManagedObjectReference task = m_SvrUtil.GetSrvConnection()._service.RevertToSnapshot_Task(snapmor, null, suppressPowerOff);
                string result = m_SvrUtil.WaitForTask(task, false);
                if (result.Equals("sucess"))
                {
                    return true;
                }
                else
                {
                    CLog.WriteLine("VirtualMachine " + m_strName + ": RevertToSnapshot_Task Faild!");
                    return false;
                }
            }
            else
            {
                CLog.WriteLine("VirtualMachine " + m_strName +
                    ": " + snapshotName + " Snapshot not found!");
                return false;
            }
        }

        /// <summary>
        /// Removes every snapshot with children; it returns false when there are no snapshots as
        /// well as when the task fails.
        /// </summary>
        public bool removeAllSnapshot()
        {
            var snapInfo = listSnapshot();
            bool remChild = true;
            if (snapInfo != null)
            {
                var snap_task_mor = m_SvrUtil.GetSrvConnection()._service.RemoveAllSnapshots_Task(m_vmMor
                    , remChild);
                var result = m_SvrUtil.WaitForTask(snap_task_mor, false);
                if (result.Equals("sucess"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Success means no snapshots remain: the tree is read before, removal runs only when
        /// snapshots exist, and the tree is read again afterwards. A VM without snapshots returns
        /// true without submitting a task; errorMessage explains every false return.
        /// </summary>
        public bool RemoveAllSnapshotsAndVerify(out string errorMessage)
        {
            errorMessage = string.Empty;
            Vim25Api.VirtualMachineSnapshotInfo before;
            if (!TryReadSnapshotInfo(out before, out errorMessage))
            {
                CFunLog.RecordReturn("RemoveAllSnapshotsAndVerify", 4218, CFunLog.Args(CFunLog.Mask));
                return false;
            }
            // A null tree means a successful read with no snapshots.
            if (before == null)
            {
                return true;
            }

            try
            {
                Vim25Api.ManagedObjectReference task = m_SvrUtil.GetSrvConnection()._service.RemoveAllSnapshots_Task(m_vmMor, true);
                if (task == null)
                {
                    errorMessage = "RemoveAllSnapshots_Task returned no task reference.";
                    CFunLog.RecordFailure("RemoveAllSnapshots_Task", 4218, errorMessage, "MissingTaskReference", CFunLog.Args(CFunLog.Mask, true));
                    CFunLog.RecordReturn("RemoveAllSnapshotsAndVerify", 4218, CFunLog.Args(CFunLog.Mask));
                    return false;
                }
                var wait = m_SvrUtil.WaitForTaskResult(task,
                    VsphereTaskWaitOptions.ForSdkTask("snapshot-cleanup",
                        "VimPortType.RemoveAllSnapshots_Task", 10800, false));
                // Example: a successful wait gives 0, a failed wait with HResult -5 gives -5, and
                // a missing or zero-HResult failure gives 4218.
                int code = wait != null && wait.Success ? 0
                    : wait != null && wait.HResult != 0 ? wait.HResult : 4218;
                string waitDiagnostic = ServiceUtil.LegacyTaskWaitText(wait);
                CLog.WriteLine(V3StructuredLog.Restore.Completed("snapshot-cleanup",
                    code == 0 ? "success" : "failed", code, operation: "VimPortType.RemoveAllSnapshots_Task",
                    fields: new[] { V3LogField.Value("vmMor", m_vmMor == null ? "*" : m_vmMor.Value),
                        V3LogField.Value("sdkTask", task.Value),
                        V3LogField.Value("sdkState", wait == null ? "missing-result" : wait.State) },
                    message: code == 0 ? null : waitDiagnostic).ToString());
                if (wait == null || !wait.Success)
                {
                    errorMessage = waitDiagnostic;
                    CFunLog.RecordFailure("WaitForTask", 4218, waitDiagnostic, null, CFunLog.Args(CFunLog.Mask));
                    CFunLog.RecordReturn("RemoveAllSnapshotsAndVerify", 4218, CFunLog.Args(CFunLog.Mask));
                    return false;
                }
                Vim25Api.VirtualMachineSnapshotInfo after;
                // The second read must also succeed and show no tree; a task that reports success
                // but leaves snapshots still returns false.
                if (!TryReadSnapshotInfo(out after, out errorMessage)) { CFunLog.RecordReturn("RemoveAllSnapshotsAndVerify", 4218, CFunLog.Args(CFunLog.Mask)); return false; }
                if (after != null)
                {
                    errorMessage = "Snapshots remain after RemoveAllSnapshots_Task.";
                    CFunLog.RecordReturn("RemoveAllSnapshotsAndVerify", 4218, CFunLog.Args(CFunLog.Mask));
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.GetType().Name + ": " + ex.Message;
                CFunLog.RecordFailure("RemoveAllSnapshotsAndVerify",
                    ex.HResult == 0 ? 4218 : ex.HResult, ex.Message,
                    ex.GetType().Name, CFunLog.Args(CFunLog.Mask));
                return false;
            }
        }

        /// <summary>
        /// Read the SDK snapshot property into a result so callers can distinguish an error
        /// from a valid empty snapshot tree.
        /// </summary>
        private bool TryReadSnapshotInfo(out Vim25Api.VirtualMachineSnapshotInfo snapshot, out string errorMessage)
        {
            // An empty object array is an error, while an object without the snapshot property is
            // a valid empty tree that returns true with snapshot null.
            snapshot = null;
            errorMessage = string.Empty;
            try
            {
                var objects = m_SvrUtil.GetObjectProperties(null, m_vmMor, new[] { "snapshot" });
                if (objects == null || objects.Length == 0)
                {
                    errorMessage = "Snapshot state could not be read.";
                    return false;
                }
                var properties = objects[0] == null ? null : objects[0].propSet;
                if (properties == null || properties.Length == 0)
                {
                    return true;
                }
                // A value of another type becomes null through the cast and is reported as no
                // snapshots.
                snapshot = properties[0].val as Vim25Api.VirtualMachineSnapshotInfo;
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }


        /// <summary>
        /// Removes snapshots named snapshotName by walking the whole tree; outcomes of the
        /// individual removals are visible only through m_ErrorInfo and the logs.
        /// </summary>
        public bool removeSnapshot(string snapshotName,bool removechild)
        {
            bool remChild = true;
            if (!removechild)
                remChild = false;
            Vim25Api.VirtualMachineSnapshotInfo snapInfo = getSnapshotInfo();
            if (snapInfo != null)
            {
                Vim25Api.VirtualMachineSnapshotTree[] snapTree = snapInfo.rootSnapshotList;
                // Must be set before the walk, because DeleteSnapshotInTree reads the field for
                // every removal it starts.
                m_bRemoveSnapChild = remChild;
                DeleteSnapshotInTree(snapTree, snapshotName, false);
            }
            else
            {
                CLog.WriteLine("VirtualMachine " + m_strName + ": " + snapshotName + " Snapshot not found!");
            }

            return false;
        }

        internal List<string> GetDiskControllerIndex()
        {
            // diskKeys is the result: change-tracking keys missing from extraConfig; extraKeys
            // counts per-bus disk keys already generated during the walk.
            var diskKeys = new List<string>();
            var extraKeys = new List<string>();

            try
            {
                // Any exception in the walk is logged and the keys gathered so far are still
                // returned; a VM without extraConfig fails in ToList and yields an empty list.
                CLog.WriteLine("    ->begin get cfg.");
                Vim25Api.ObjectContent[] ocs = m_SvrUtil.GetObjectProperties(null, m_vmMor,
                    new[] { "config" });

                var oc = ocs[0];
                if (oc == null || oc.propSet == null || oc.propSet.Length == 0)
                {
                    CLog.WriteLine("    ->content is null");
                    return diskKeys;
                }
                var dp = oc.propSet[0];
                var info = (Vim25Api.VirtualMachineConfigInfo)dp.val;

                var efgs = info.extraConfig.ToList();

                var hardware = info.hardware;
                var devices = hardware.device;
                var diskControllerInfo = new List<Tuple<int, Vim25Api.VirtualDevice>>();
                if (devices.Length == 0)
                {
                    CLog.WriteLine("    ->hardwareinfo device collection is empty.");
                    return diskKeys;
                }

                // Non-disk devices are remembered as they are met, so a disk is handled only when
                // its controller appears earlier in the device array; otherwise it is skipped.
                foreach (var device in devices)
                {
                    if (device.GetType() != typeof(Vim25Api.VirtualDisk))
                    {
                        diskControllerInfo.Add(new Tuple<int, Vim25Api.VirtualDevice>(device.controllerKey, device));
                        continue;
                    }
                    Vim25Api.VirtualDisk disk = (Vim25Api.VirtualDisk)device;
                    var bckr = diskControllerInfo.Find(c => c.Item2.key == disk.controllerKey);
                    if (bckr == null)
                        continue;

                    string busSign = "";
                    if (bckr.Item2.GetType() == typeof(Vim25Api.VirtualLsiLogicController))
                    {
                        Vim25Api.VirtualLsiLogicController ctrl = (Vim25Api.VirtualLsiLogicController)bckr.Item2;
                        busSign = string.Format("scsi{0}", ctrl.busNumber);
                    }
                    else if (bckr.Item2.GetType() == typeof(Vim25Api.VirtualLsiLogicSASController))
                    {
                        Vim25Api.VirtualLsiLogicSASController ctrl = (Vim25Api.VirtualLsiLogicSASController)bckr.Item2;
                        busSign = string.Format("scsi{0}", ctrl.busNumber);
                    }
                    else if (bckr.Item2.GetType() == typeof(Vim25Api.VirtualSCSIController))
                    {
                        Vim25Api.VirtualSCSIController ctrl = (Vim25Api.VirtualSCSIController)bckr.Item2;
                        busSign = string.Format("scsi{0}", ctrl.busNumber);
                    }
                    else if (bckr.Item2.GetType() == typeof(Vim25Api.VirtualBusLogicController))
                    {
                        Vim25Api.VirtualBusLogicController ctrl = (Vim25Api.VirtualBusLogicController)bckr.Item2;
                        busSign = string.Format("scsi{0}", ctrl.busNumber);
                    }
                    else if (bckr.Item2.GetType() == typeof(Vim25Api.ParaVirtualSCSIController))
                    {
                        Vim25Api.ParaVirtualSCSIController ctrl = (Vim25Api.ParaVirtualSCSIController)bckr.Item2;
                        busSign = string.Format("scsi{0}", ctrl.busNumber);
                    }
                    else if (bckr.Item2.GetType() == typeof(Vim25Api.VirtualIDEController))
                    {
                        Vim25Api.VirtualIDEController ctrl = (Vim25Api.VirtualIDEController)bckr.Item2;
                        busSign = string.Format("ide{0}", ctrl.busNumber);
                    }
                    else if (bckr.Item2.GetType() == typeof(Vim25Api.VirtualSATAController)
                        || bckr.Item2.GetType() == typeof(Vim25Api.VirtualAHCIController))
                    {
                        // AHCI controllers pass through this cast because VirtualAHCIController
                        // derives from VirtualSATAController in the vSphere API.
                        Vim25Api.VirtualSATAController ctrl = (Vim25Api.VirtualSATAController)bckr.Item2;
                        busSign = string.Format("sata{0}", ctrl.busNumber);
                    }

                    // The colon keeps "scsi1" from matching keys of "scsi10". Example: after
                    // "scsi0:0.ctkEnabled" was generated, the next disk on scsi0 gets
                    // "scsi0:1.ctkEnabled", numbered by order and not by unit number.
                    var ctrlcnt = extraKeys.FindAll(tt => tt.StartsWith(busSign + ":"));
                    var key = string.Format("{0}:{1}.ctkEnabled", busSign, ctrlcnt.Count);
                    var key1 = busSign + ".ctkEnabled";
                    extraKeys.Add(key);

                    // A key is returned only when it is absent from extraConfig; the bus-level key
                    // and the disk-level key are checked separately and each is added at most
                    // once.
                    Vim25Api.OptionValue kvt = efgs.Find(c => c.key == key1);
                    if (kvt == null)
                        if (!diskKeys.Contains(key1)) diskKeys.Add(key1);

                    kvt = efgs.Find(c => c.key == key);
                    if (kvt == null)
                        if (!diskKeys.Contains(key)) diskKeys.Add(key);
                }
            }
            catch (Exception ex)
            {
                CLog.WriteLine("Get Disk Controller Index failed:" + ex.Message);
            }

            foreach (var sss in diskKeys)
                CLog.WriteLine("    ->add key:" + sss);

            return diskKeys;

        }
        /// <summary>
        /// Submit one snapshot removal task and wait for its result.
        /// This method only succeeds when vSphere reports a successful task; a submitted task must not
        /// be treated as a completed snapshot removal.
        /// </summary>
        /// <param name="snapmor">Managed object reference of the target vSphere snapshot.</param>
        /// <param name="removechild">Whether child snapshots are removed as well.</param>
        /// <returns>Whether the SDK task succeeded, with service error details on failure.</returns>
        public bool removeSnapshot(Vim25Api.ManagedObjectReference snapmor,bool removechild)
        {
            // consolidate is always true, so the server consolidates disks after removal;
            // removechild chooses whether child snapshots go too.
            bool remChild = true;
            bool consolidate = true;
            if (!removechild)
                remChild = false;

            Vim25Api.ManagedObjectReference snap_task_mor = null;
            try
            {
                // A null reference is rejected before any server call, with the error recorded in
                // m_ErrorInfo.
                if (snapmor == null)
                {
                    m_ErrorInfo.SetErrorInfo((int)EnumError.ErrorVMRemoveSnapshot, 0, "Snapshot MOR is null.");
                    CLog.WriteLine("removeSnapshot failed: Snapshot MOR is null.");
                    return false;
                }

                snap_task_mor = m_SvrUtil.GetSrvConnection()._service.RemoveSnapshot_Task(snapmor, remChild, consolidate);
                if (snap_task_mor == null)
                {
                    m_ErrorInfo.SetErrorInfo((int)EnumError.ErrorVMRemoveSnapshot, 0, "RemoveSnapshot_Task returned a null Task MOR.");
                    CLog.WriteLine("removeSnapshot failed: RemoveSnapshot_Task returned a null Task MOR.");
                    return false;
                }

                var wait = m_SvrUtil.WaitForTaskResult(snap_task_mor,
                    VsphereTaskWaitOptions.ForSnapshotRemoval());
                // Same code rule as the other waits: 0 on success, the wait's HResult when
                // non-zero, otherwise the numeric ErrorVMRemoveSnapshot value.
                int code = wait != null && wait.Success ? 0
                    : wait != null && wait.HResult != 0 ? wait.HResult : (int)EnumError.ErrorVMRemoveSnapshot;
                CLog.WriteLine(V3StructuredLog.Backup.Completed("snapshot-cleanup", code == 0 ? "success" : "failed",
                    code, operation: "VimPortType.RemoveSnapshot_Task",
                    fields: new[] { V3LogField.Value("sdkTask", snap_task_mor.Value),
                        V3LogField.Value("sdkState", wait == null ? "missing-result" : wait.State) },
                    message: code == 0 || wait == null ? null : wait.ToDiagnosticText()).ToString());

                if (wait != null && wait.Success)
                {
                    CLog.WriteLine("removeSnapshot acb_backup Success. task:" + snap_task_mor.Value);
                    return true;
                }

                // Placeholders stand in for a missing wait result, so the error text always names
                // a state, a type and a message.
                string state = wait == null ? "missing-result" : wait.State;
                string exceptionType = wait == null ? "MissingTaskWaitResult" : wait.ExceptionType;
                string message = wait == null ? "The vSphere task waiter returned no result." : wait.ErrorMessage;
                int hresult = wait == null ? 0 : wait.HResult;
                string error = "Snapshot removal task " + snap_task_mor.Value + " failed. state:" + state
                    + ", type:" + exceptionType + ", message:" + message;
                m_ErrorInfo.SetErrorInfo((int)EnumError.ErrorVMRemoveSnapshot, hresult, error);
                CLog.WriteLine(error);
                return false;
            }
            catch (Exception ex)
            {
                // Exceptions from submission and from waiting share this path; before a task
                // exists the task id is shown as "null".
                string taskId = snap_task_mor == null ? "null" : snap_task_mor.Value;
                string error = "Snapshot removal task " + taskId + " observation failed. type:" + ex.GetType().FullName
                    + ", hresult:" + ex.HResult + ", message:" + ex.Message;
                m_ErrorInfo.SetErrorInfo((int)EnumError.ErrorVMRemoveSnapshot, ex.HResult, error);
                CLog.WriteLine(error);
                return false;
            }
        }

        /// <summary>
        /// Depth-first pre-order search returning the first node whose name equals findName, or
        /// null. Example: roots A (child B) and C; searching "C" visits A, then B, then C. With
        /// findName null nothing matches and the whole tree is visited, which with print set logs
        /// every name.
        /// </summary>
        private Vim25Api.ManagedObjectReference traverseSnapshotInTree(Vim25Api.VirtualMachineSnapshotTree[] snapTree, string findName, bool print)
        {
            Vim25Api.ManagedObjectReference snapmor = null;
            if (snapTree == null)
            {
                return snapmor;
            }
            int index = 0;
            // The loop stops as soon as a node or one of its subtrees gives a reference, so later
            // siblings are not searched.
            while (index < snapTree.Length && snapmor == null)
            {
                Vim25Api.VirtualMachineSnapshotTree node = snapTree[index];
                if (print)
                {
                    CLog.WriteLine("VirtualMachine " + m_strName +
                        ": Snapshot Name : " + node.name);
                }

                if (findName != null && node.name.Equals(findName))
                {
                    snapmor = node.snapshot;
                }
                else
                {
                    Vim25Api.VirtualMachineSnapshotTree[] childTree =
                        node.childSnapshotList;
                    snapmor = traverseSnapshotInTree(childTree,
                        findName, print);
                }
                index++;
            }
            return snapmor;
        }

        /// <summary>
        /// Children are visited before their parent. A node whose name differs from findName is
        /// skipped and the walk goes on.
        /// </summary>
        private bool DeleteSnapshotInTree(Vim25Api.VirtualMachineSnapshotTree[] snapTree, string findName, bool print)
        {
            // Within one sibling list the walk stops after the first match, so later siblings and
            // their subtrees are not visited; matches in deeper lists are each handled by their
            // own recursive call before their parent.
            bool bRealSnapMor = true;
            Vim25Api.ManagedObjectReference snapmor = null;
            if (snapTree == null)
            {
                return true;
            }
            int index = 0;
            while (index < snapTree.Length && snapmor == null)
            {
                Vim25Api.VirtualMachineSnapshotTree node = snapTree[index];
                if (node.childSnapshotList != null &&
                    node.childSnapshotList.Count() != 0)
                {
                    Vim25Api.VirtualMachineSnapshotTree[] childTree =
                        node.childSnapshotList;
                    bRealSnapMor = DeleteSnapshotInTree(childTree, findName, print);
                }
                if (!bRealSnapMor)
                    return false;

                if (print)
                {
                    CLog.WriteLine("VirtualMachine " + m_strName + ": Snapshot Name : " + node.name);
                }

                if (findName != null && node.name.Equals(findName))
                {
                    snapmor = node.snapshot;
                    // The removal result is not checked here; failures show up only in m_ErrorInfo
                    // and the log.
                    removeSnapshot(snapmor, m_bRemoveSnapChild);
                }
                else
                {
                    // Not the requested snapshot; go on with its siblings.
                }


                index++;
            }
            return true;
        }

        private Vim25Api.ManagedObjectReference getSnapshotReference(string snapName)
        {
            // Returns null when the snapshot property is absent or no node has that name.
            Vim25Api.VirtualMachineSnapshotInfo snapInfo = getSnapshotInfo();
            Vim25Api.ManagedObjectReference snapmor = null;
            if (snapInfo != null)
            {
                Vim25Api.VirtualMachineSnapshotTree[] snapTree = snapInfo.rootSnapshotList;
                snapmor = traverseSnapshotInTree(snapTree, snapName, false);
            }
            else
            {
                CLog.WriteLine("VirtualMachine " + m_strName +
                    ": " + snapName + " Snapshot not found!");
            }
            return snapmor;
        }

        public Vim25Api.VirtualMachineSnapshotInfo getSnapshotInfo()
        {
            // Unlike listSnapshot, an object without the snapshot property returns null without
            // logging; only an empty result is logged.
            Vim25Api.ObjectContent[] taskOCList = m_SvrUtil.GetObjectProperties(null, m_vmMor
                       , new string[] { "snapshot" });
            Vim25Api.VirtualMachineSnapshotInfo snapInfo = null;
            if (taskOCList != null && taskOCList.Length != 0)
            {
                Vim25Api.ObjectContent tempTaskOC = taskOCList[0];
                Vim25Api.DynamicProperty[] taskDynaProps = tempTaskOC.propSet;
                if (taskDynaProps != null && taskDynaProps.Length != 0)
                {
                    snapInfo = (Vim25Api.VirtualMachineSnapshotInfo)taskDynaProps[0].val;
                }
            }
            else
            {
                CLog.WriteLine("VirtualMachine " + m_strName + ": No Snapshots found for VirtualMachine!");
            }

            return snapInfo;
        }

        /// <summary>
        /// 根据指定的虚拟机（m_vmMor）获取虚拟机中的所有快照信息 
        /// </summary>
        /// <returns>返回所有快照信息集合</returns>
        public List<Vim25Api.VirtualMachineSnapshotInfo> getSnapshotInfos()
        {
            // Collects the snapshot property from each returned object; objects without it are
            // skipped, so the list can be empty but is never null.
            Vim25Api.ObjectContent[] taskOCList = m_SvrUtil.GetObjectProperties(null, m_vmMor
                       , new string[] { "snapshot" });
            List<Vim25Api.VirtualMachineSnapshotInfo> snapCollection = new List<Vim25Api.VirtualMachineSnapshotInfo>();
            Vim25Api.VirtualMachineSnapshotInfo snapInfo = null;
            if (taskOCList != null && taskOCList.Length != 0)
            {
                foreach (Vim25Api.ObjectContent item in taskOCList)
                {
                    Vim25Api.DynamicProperty[] taskDynaProps = item.propSet;
                    if (taskDynaProps != null && taskDynaProps.Length != 0)
                    {
                        snapInfo = (Vim25Api.VirtualMachineSnapshotInfo)taskDynaProps[0].val;
                        snapCollection.Add(snapInfo);
                    }
                }

            }
            else
            {
                CLog.WriteLine("VirtualMachine " + m_strName + ": No Snapshots found for VirtualMachine!");
            }

            return snapCollection;
        }

        public bool ReconfigChangeTrackingEnabled(bool bEnable)
        {
            // A null result counts as failure.
            var result = ReconfigChangeTrackingEnabledResult(bEnable);
            return result != null && result.Success;
        }

        /// <summary>
        /// Submit a changeTrackingEnabled reconfiguration and return the task wait result.
        /// Retries while the VM reports that the operation is not allowed in the current state.
        /// </summary>
        internal VsphereTaskWaitResult ReconfigChangeTrackingEnabledResult(bool bEnable)
        {
            // Builds a spec that changes only changeTrackingEnabled and submits it; up to three
            // attempts are made, with a three-second pause, but only while the server answers "The
            // operation is not allowed in the current state." Any other failure or a success ends
            // the loop, and the last wait result is returned. Submission exceptions are not
            // caught.
            VsphereTaskWaitResult result = null;
            Vim25Api.VirtualMachineConfigSpec spec = new Vim25Api.VirtualMachineConfigSpec();
            spec.changeTrackingEnabled = bEnable;
            // The Specified flag must be set or the serializer leaves changeTrackingEnabled out of
            // the request.
            spec.changeTrackingEnabledSpecified = true;
            int retry = 0;
            do
            {
                var task_mor = m_SvrUtil.GetSrvConnection()._service.ReconfigVM_Task(m_vmMor
                    , spec);
                var wait = m_SvrUtil.WaitForTaskResult(task_mor,
                    VsphereTaskWaitOptions.ForSdkTask("cbt-prepare",
                        "VimPortType.ReconfigVM_Task", 1200, false));
                result = wait;
                int code = wait != null && wait.Success ? 0
                    : wait != null && wait.HResult != 0 ? wait.HResult : (int)EnumError.ErrorVMIsEnableChangeBlock;
                CLog.WriteLine(V3StructuredLog.Backup.Completed("cbt-prepare", code == 0 ? "success" : "failed",
                    code, operation: "VimPortType.ReconfigVM_Task",
                    fields: new[] { V3LogField.Value("enabled", bEnable),
                        V3LogField.Value("sdkTask", task_mor == null ? "*" : task_mor.Value),
                        V3LogField.Value("sdkState", wait == null ? "missing-result" : wait.State) },
                    message: code == 0 || wait == null ? null : wait.ToDiagnosticText()).ToString());
                if (wait != null && wait.Success)
                {
                    break;
                }

                string error = wait == null ? "vSphere task observation returned no result." : wait.ToDiagnosticText();
                // Every failed attempt overwrites m_ErrorInfo with HResult 0 and the wait's
                // diagnostic text.
                m_ErrorInfo.SetErrorInfo((int)EnumError.ErrorVMIsEnableChangeBlock, 0, error);
                CLog.WriteLine("Backup operate: Virtual Machine " + m_strName + " ReconfigChangeTrackingEnabled Faild,"
                    + error);

                // Example: attempts one and two fail with the busy-state message, retry reaches 3
                // after the third attempt, and the loop ends returning the third result.
                if (wait == null || wait.ErrorMessage != "The operation is not allowed in the current state.")
                {
                    break;
                }
                else
                {
                    Thread.Sleep(3000);
                    retry++;
                }
            } while (retry < 3);

            return result;
        }

        /**
         * @fn  internal ArrayList GetValidatedDiskChangeExtentlist(Vim25Api.ManagedObjectReference snapshot, long capacityInBytes, int deviceKey, string changeId, Func<bool> cancelled)
         *
         * @brief   Gets the validated changed areas for a disk.
         *
         * @param 	snapshot      	The snapshot.
         * @param	capacityInBytes	The capacity in bytes.
         * @param   deviceKey       Virtual device key
         * @param	changeId      	Identifier for the change.
         * @param   cancelled       Cancellation check.
         *
         * @return  The disk change extentlist.
         */
        internal ArrayList GetValidatedDiskChangeExtentlist(Vim25Api.ManagedObjectReference snapshot,
            long capacityInBytes, int deviceKey, string changeId, Func<bool> cancelled)
        {
            // Delegates paging and validation to VmBackupChangedAreaReader.Read, giving it a
            // callback that queries changed areas at a given offset for this disk, snapshot and
            // change id, and passing the cancellation check through.
            return VmBackupChangedAreaReader.Read(capacityInBytes, changeId, offset =>
                m_SvrUtil.GetSrvConnection()._service.QueryChangedDiskAreas(m_vmMor, snapshot, deviceKey, offset, changeId),
                cancelled);
        }

        /**
         * @fn  public ArrayList GetDiskChangeExtentlist(Vim25Api.ManagedObjectReference spmor, long capacityInBytes, int devKey, string lastChangeId)
         *
         * @brief   Gets the disk change extentlist
         *
         * @param 	spmor         	The spmor.
         * @param	capacityInBytes	The capacity in bytes.
         * @param 	devKey        	The device key.
         * @param 	lastChangeId  	Identifier for the last change.
         *
         * @return  The disk change extentlist.
         */
        public ArrayList GetDiskChangeExtentlist(Vim25Api.ManagedObjectReference spmor, long capacityInBytes, int devKey, string lastChangeId)
        {
            // Pages through QueryChangedDiskAreas from offset 0 and gathers every changed extent
            // into one list. A null response or one without changedArea ends the loop early with
            // the extents gathered so far.
            ArrayList clist = new ArrayList();
            Vim25Api.DiskChangeInfo info = new Vim25Api.DiskChangeInfo();
            info.startOffset = 0;
            info.length = 0;
            Int64 startOffset = 0;
            // One reconnect is allowed for the whole call: bRetry is never reset, so a second
            // exception at any offset is rethrown to the caller.
            bool bRetry = false;
            do
            {
                CLog.WriteLine("QueryChangedDiskAreas : startOffset =" +
                    startOffset + " capacityInBytes=" + capacityInBytes);

                while (true)
                {
                    try
                    {
                        info = m_SvrUtil.GetSrvConnection()._service.QueryChangedDiskAreas(m_vmMor
                            , spmor
                            , devKey
                            , startOffset
                            , lastChangeId);
                    }
                    catch (Exception ex)
                    {
                        if (bRetry)
                            throw ex;
                        else
                        {
                            bRetry = true;
                            m_SvrUtil.Reconnect();
                            continue;
                        }
                    }
                    break;
                }
                
                if (info == null
                    || info.changedArea == null)
                {
                    break;
                }

                foreach (var extent in info.changedArea)
                {
                    clist.Add(extent);
                }
                // Each response covers startOffset to startOffset plus length; e.g. with 100 GiB
                // capacity, a first answer covering 0 to 64 GiB moves the next query to 64 GiB,
                // and an answer reaching 100 GiB ends the loop.
                startOffset = info.startOffset + info.length;
            } while (startOffset < capacityInBytes);

            return clist;
        }

        /// <summary>
        /// Submit the ESXi reconfiguration task and wait for it.
        /// </summary>
        /// <param name="configSpec">Configuration representing the intended device or option change.</param>
        /// <returns><c>true</c> only when the vSphere task completes with outcome <c>sucess</c>; otherwise <c>false</c>.</returns>
        public bool ReconfigVM(Vim25Api.VirtualMachineConfigSpec configSpec)
        {
            // Exceptions from submission or waiting propagate; a failed task stores its raw result
            // text under ErrorVMReconfigure.
            bool bret = false;
            Vim25Api.ManagedObjectReference task_mor = m_SvrUtil.GetSrvConnection()._service.ReconfigVM_Task(m_vmMor
                    , configSpec);
            string result = m_SvrUtil.WaitForTask(task_mor, false);
            if (result.Equals("sucess"))
            {
                bret = true;
            }
            else
            {
                m_ErrorInfo.SetErrorInfo((int)EnumError.ErrorVMReconfigure, 0, result);
            }

            return bret;
        }
        /// <summary>
        /// Power off the vSphere VM by MOR, retrying while another task is in progress.
        /// </summary>
        /// <param name="force">When true a guest shutdown is requested if the power-off task fails.</param>
        /// <returns>Whether the VM is powered off.</returns>
        public bool PowerOffVm(bool force = false)
        {
            // Makes up to six attempts, loopcnt 0 to 5, and returns true as soon as one is
            // accepted; ret is never set, so running out of attempts returns false.
            bool ret = false;
            int loopcnt = 0;
            // The caller's method name is taken from the stack, only to tag failure log lines.
            string fun = new StackFrame(1).GetMethod().Name;
            do
            {
                try
                {

                    Vim25Api.ManagedObjectReference task_mor = m_SvrUtil.GetSrvConnection()._service.PowerOffVM_Task(m_vmMor);
                    var wait = m_SvrUtil.WaitForTaskResult(task_mor, VsphereTaskWaitOptions.ForSdkTask(
                        "vm-power-off", "VimPortType.PowerOffVM_Task", 600, false));
                    var result = ServiceUtil.LegacyTaskWaitText(wait);
                    // Same code rule as the other waits: 0 on success, the wait's HResult when
                    // non-zero, otherwise 4218; the logged attempt number runs from 1 to 6.
                    int code = wait != null && wait.Success ? 0
                        : wait != null && wait.HResult != 0 ? wait.HResult : 4218;
                    CLog.WriteLine(V3StructuredLog.Restore.Completed("vm-power-off", code == 0 ? "success" : "failed",
                        code, operation: "VimPortType.PowerOffVM_Task",
                        fields: new[] { V3LogField.Value("vmMor", m_vmMor == null ? "*" : m_vmMor.Value),
                            V3LogField.Value("sdkTask", task_mor == null ? "*" : task_mor.Value),
                            V3LogField.Value("sdkState", wait == null ? "missing-result" : wait.State),
                            V3LogField.Value("attempt", loopcnt + 1) },
                        message: code == 0 ? null : result).ToString());
                    // IsPowerOff is queried on every attempt, so a VM already found off counts as
                    // success unless the task reported another task in progress.
                    if (CanAcceptPowerOffResult(result, IsPowerOff())) return true;
                    CLog.WriteLine("[" + fun + ".CVMM:PowerOffVm] powerOff vm failed:" + result);

                    // A busy VM waits one second before the next attempt; a plain failure without
                    // force retries at once.
                    if (IsTaskInProgressResult(result))
                    {
                        Thread.Sleep(1000);
                    }
                    else if (force)
                    {
                        // ShutdownGuest only asks the guest to shut down and returns, so the code
                        // waits five seconds and checks the power state once.
                        m_SvrUtil.GetSrvConnection()._service.ShutdownGuest(m_vmMor);
                        Thread.Sleep(5000);
                        if (IsPowerOff()) return true;
                    }
                    m_ErrorInfo.SetErrorInfo((int)EnumError.ErrorVMPowerOff, 0, result);
                }
                catch (Exception e)
                {
                    string exErr = "Type: " + e.GetType().ToString() + "; Message: " + e.Message.ToString()
                        + ";";
                    // Exceptions, including one from ShutdownGuest, are recorded and the loop goes
                    // on to the next attempt.
                    m_ErrorInfo.SetErrorInfo((int)EnumError.ErrorVMPowerOff, e.HResult, exErr);
                }
                loopcnt++;
            } while (loopcnt <= 5);
            return ret;
        }

        internal static bool CanAcceptPowerOffResult(string result, bool currentlyPoweredOff)
        {
            // Example: "sucess" or any text containing "Powered off" is accepted; in-progress text
            // is rejected even when the VM is off; any other text defers to currentlyPoweredOff.
            string text = result ?? string.Empty;
            if (text.Equals("sucess", StringComparison.OrdinalIgnoreCase)
                || text.IndexOf("Powered off", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (IsTaskInProgressResult(text)) return false;
            return currentlyPoweredOff;
        }

        private static bool IsTaskInProgressResult(string result)
        {
            // Matches either the fault name or the message wording, ignoring case; null is treated
            // as an empty string and gives false.
            string text = result ?? string.Empty;
            return text.IndexOf("TaskInProgress", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Another task is already in progress", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Directly enquire the target object MOR's power state.
        /// </summary>
        public bool IsPowerOff()
        {
            bool ret = false;
            try
            {
                // Any failure, such as an empty result or a missing runtime, is swallowed and
                // reported as not powered off.
                Vim25Api.ObjectContent[] ocs = m_SvrUtil.GetObjectProperties(null, m_vmMor,
                    new string[] { "runtime" });
                var oc = ocs[0];
                var dp = oc.propSet;
                var vmInfo = (Vim25Api.VirtualMachineRuntimeInfo)dp[0].val;

                // PoweredOn and suspend have BootTime while PoweredOff doesn't.
                ret = !vmInfo.bootTimeSpecified;

            }
            catch (Exception)
            {

            }
            return ret;
        }
        /// <summary>
        /// 开启虚拟机
        /// </summary>
        /// <returns>SUCCESS = 1, PS_ALREADY = 2, FAILURE = 0</returns>
        public int PowerOnVm()
        {
            // Returns 1 on success, 2 when the failure text contains "Powered On" (case-sensitive)
            // meaning the VM is already running, and 0 otherwise; exceptions propagate.
            int ret = 0;
            Vim25Api.ManagedObjectReference task_mor = m_SvrUtil.GetSrvConnection()._service.PowerOnVM_Task(m_vmMor
                , m_hostMor);
            string result = m_SvrUtil.WaitForTask(task_mor, false);
            if (result.Equals("sucess"))
            {
                ret = 1;
            }
            else if (-1 != result.IndexOf("Powered On"))
            {
                ret = 2;
            }
            return ret;
        }

        public string PowerOnVirtualMachine()
        {
            Vim25Api.ManagedObjectReference task_mor = m_SvrUtil.GetSrvConnection()._service.PowerOnVM_Task(m_vmMor, m_hostMor);
            string result = m_SvrUtil.WaitForTask(task_mor, false);
            // An empty string means success or already powered on; otherwise the raw task text is
            // returned for the caller to show.
            if (result.Equals("sucess") || result.ToLower().IndexOf("(powered on)") > 0)
            {
                return "";
            }
            else
            {
                return result.ToString();
            }
        }

        public bool BuildResoreDevice(Vim25Api.VirtualMachineConfigInfo config)
        {
            // Only fills restoreDevices from the saved config and the current devices; nothing is
            // submitted to the server.
            restoreDevices.Clear();
            try

            {
                // Only the device list is read, so it stays comparable with the saved config's
                // device keys.
                Vim25Api.ObjectContent[] ocs = m_SvrUtil.GetObjectProperties(null, m_vmMor
                    , new string[] { "config.hardware.device" });
                Vim25Api.ObjectContent oc = ocs[0];
                Vim25Api.DynamicProperty[] dps = oc.propSet;
                Vim25Api.VirtualDevice[] curdevices = (Vim25Api.VirtualDevice[])dps[0].val;

                BuildRestoreDevice(config, curdevices);
            }
            catch (Exception ex)
            {
                //被删除就无法取到相应的文件
                m_ErrorInfo.SetErrorInfo((int)EnumError.ErrorVMReconfigure, 0, ex.Message);
                CLog.WriteLine("build restore device failed:" + ex.Message);
                return false;
            }
            return true;
        }

        public bool RestoreVmConfig(Vim25Api.VirtualMachineConfigInfo config, CvExsi esxi = null)
        {
            // Rebuilds the VM's config from a saved VirtualMachineConfigInfo in one
            // reconfiguration task. With esxi given, building the spec also moves existing disk
            // files aside before the task runs; on failure the disk paths noted in addDisks are
            // deleted.
            bool bRet = false;
            List<string> addDisks = new List<string>();
            try
            {
                restoreDevices.Clear();
                Vim25Api.ObjectContent[] ocs = m_SvrUtil.GetObjectProperties(null, m_vmMor
                    , new string[] { "config.hardware.device" });
                Vim25Api.ObjectContent oc = ocs[0];
                Vim25Api.DynamicProperty[] dps = oc.propSet;
                Vim25Api.VirtualDevice[] curdevices = (Vim25Api.VirtualDevice[])dps[0].val;

                // addDisks is filled inside the builder, so its entries are available for the
                // cleanup below even if a later step throws.
                Vim25Api.VirtualMachineConfigSpec restspec = 
                    BuildReconfigVirtualMachineConfigSpc(config, curdevices, esxi, addDisks);

                Vim25Api.ManagedObjectReference task_mor = m_SvrUtil.GetSrvConnection()._service.ReconfigVM_Task(m_vmMor
                    , restspec);
                string result = m_SvrUtil.WaitForTask(task_mor, false);
                // Only the exact "sucess" text counts; the task info read afterwards does not
                // affect the result.
                if (result.Equals("sucess"))
                {
                    Vim25Api.TaskInfo info = null;
                    Vim25Api.ObjectContent[] taskOCList2 = m_SvrUtil.GetObjectProperties(null, task_mor
                        , new string[] { "info" });
                    if (taskOCList2 != null && taskOCList2.Length != 0)
                    {
                        Vim25Api.ObjectContent tempTaskOC2 = taskOCList2[0];
                        Vim25Api.DynamicProperty[] taskDynaProps2 = tempTaskOC2.propSet;
                        if (taskDynaProps2 != null && taskDynaProps2.Length != 0)
                        {
                            info = (Vim25Api.TaskInfo)taskDynaProps2[0].val;
                        }
                    }
                    bRet = true;
                }
                else
                {
                    m_ErrorInfo.SetErrorInfo((int)EnumError.ErrorVMReconfigure, 0, result);
                    CLog.WriteLine("Virtual Machine " + m_strName + " Config could not be recovered. ");
                }

            }
            catch (Exception ex)
            {
                string exErr = "Type: " + ex.GetType().ToString() + "; Message: " + ex.Message.ToString() + ";";
                m_ErrorInfo.SetErrorInfo((int)EnumError.ErrorVMReconfigure, ex.HResult, exErr);

                CLog.WriteLine(@"Restore Virtual Machine Error! HResult: " +
                    ex.HResult + ";" + exErr);
            }

            // 如果配置失败，那么把之前新创建的磁盘删除
            if (!bRet
                && addDisks.Count > 0
                && esxi != null)
            {
                CLog.WriteLine("clear temp disk:" + addDisks.Count);
                foreach (var disk in addDisks)
                {
                    try
                    {
                        esxi.DeleteFileOrFolder(disk);
                    }
                    catch (Exception ex)
                    {
                        // Each deletion is tried separately, so one failure does not stop the
                        // rest.
                        CLog.WriteLine("clear temp disk error:" + ex.Message);
                    }
                }
            }

            return bRet;
        }

        private Vim25Api.VirtualMachineConfigSpec BuildReconfigVirtualMachineConfigSpc(Vim25Api.VirtualMachineConfigInfo config
            , Vim25Api.VirtualDevice[] curdevices
            , CvExsi esxi = null
            , List<string> addDisks = null)
        {
            // Copies the saved config's top-level settings into a new spec and adds a create
            // operation for each saved disk whose device key is not present now. Saved disks that
            // still exist get no device change, and every saved disk gets a restoreDevices entry.
            Vim25Api.VirtualMachineConfigSpec restspec = new Vim25Api.VirtualMachineConfigSpec();
            restspec.annotation = config.annotation;
            restspec.memoryMB = config.hardware.memoryMB;
            restspec.memoryMBSpecified = true;

            restspec.numCPUs = config.hardware.numCPU;
            restspec.numCPUsSpecified = true;
            restspec.guestId = config.guestId;
            restspec.files = config.files;

            // Each saved CPUID mask entry is wrapped in its own spec entry.
            Vim25Api.VirtualMachineCpuIdInfoSpec[] vms = new Vim25Api.VirtualMachineCpuIdInfoSpec[config.cpuFeatureMask.Length];
            for (int i = 0; i < config.cpuFeatureMask.Length; i++)
            {
                vms[i] = new Vim25Api.VirtualMachineCpuIdInfoSpec();
                vms[i].info = config.cpuFeatureMask[i];
            }
            restspec.cpuFeatureMask = vms;

            restspec.annotation = config.annotation;
            restspec.bootOptions = config.bootOptions;
            restspec.extraConfig = config.extraConfig;
            restspec.firmware = config.firmware;
            restspec.flags = config.flags;
            restspec.ftInfo = config.ftInfo;
            restspec.guestAutoLockEnabled = config.guestAutoLockEnabled;
            restspec.guestAutoLockEnabledSpecified = config.guestAutoLockEnabledSpecified;
            restspec.latencySensitivity = config.latencySensitivity;

            var editdevs = new List<Vim25Api.VirtualDeviceConfigSpec>();

            Hashtable existdevs = new Hashtable();
            int diskIndex = 0;

            // 利用当前虚拟机中还存在的设备作为底座文件
            // 思路是新增设备，去掉设备后的磁盘文件继续使用
            Dictionary<int, string> diskKeyFile = new Dictionary<int, string>();
            var diskControllerInfo = new List<Tuple<int, Vim25Api.VirtualDevice>>();
            // Indexes the current devices: all keys go into existdevs, disk file names into
            // diskKeyFile by key, and diskIndex counts unit numbers seen in order; disks on units
            // 0 and 1 leave it at 2, the first unit given to new disks.
            for (int x = 0; x < curdevices.Length; x++)
            {
                existdevs.Add(curdevices[x].key, curdevices[x]);

                // 获取底座信息
                if (curdevices[x].GetType() == typeof(Vim25Api.VirtualDisk))
                {
                    Vim25Api.VirtualDiskFlatVer2BackingInfo backInfo
                                = (Vim25Api.VirtualDiskFlatVer2BackingInfo)curdevices[x].backing;
                    diskKeyFile.Add(curdevices[x].key, backInfo.fileName);

                    if (diskIndex == curdevices[x].unitNumber)
                    {
                        diskIndex++;
                    }
                }
            }

            string dstFilePath = "";
            for (int i = 0; i < config.hardware.device.Length; i++)
            {
                if (config.hardware.device[i].GetType() == typeof(Vim25Api.VirtualDisk))
                {
                    Vim25Api.VirtualDeviceConfigSpec change2 = new Vim25Api.VirtualDeviceConfigSpec();
                    Vim25Api.VirtualDisk disk = (Vim25Api.VirtualDisk)config.hardware.device[i];
                    Vim25Api.VirtualDiskFlatVer2BackingInfo backInfo
                            = (Vim25Api.VirtualDiskFlatVer2BackingInfo)config.hardware.device[i].backing;

                    // diskControllerInfo holds only saved devices met earlier in this loop, so the
                    // controller is found only when it precedes the disk in the saved array.
                    CvDevice deviceInfo = GetDevice(diskControllerInfo, diskKeyFile, disk);
                    restoreDevices.Add(deviceInfo);

                    //还原已配置或者新设备
                    if (!existdevs.ContainsKey(config.hardware.device[i].key))
                    {
                        deviceInfo.IsNew = true;
                        change2.operation = Vim25Api.VirtualDeviceConfigSpecOperation.add;
                        change2.operationSpecified = true;
                        change2.fileOperation = Vim25Api.VirtualDeviceConfigSpecFileOperation.create;
                        change2.fileOperationSpecified = true;

                        Vim25Api.VirtualDisk newDisk = new Vim25Api.VirtualDisk();

                        Vim25Api.VirtualDiskFlatVer2BackingInfo diskfileBacking = new Vim25Api.VirtualDiskFlatVer2BackingInfo();
                        diskfileBacking.fileName = backInfo.fileName;
                        diskfileBacking.diskMode = "persistent";
                        //OJO:设置为和以前的vmdk相同路径,设置为同一路径后ESXi会出异常。
                        if (esxi != null)
                        {
                            if(addDisks == null)
                                addDisks = new List<string>();
                            addDisks.Add(backInfo.fileName);
                            // The tmp folder is created once, from the first new disk's path;
                            // later new disks are moved into the same folder.
                            if (string.IsNullOrEmpty(dstFilePath))
                            {
                                string ds = backInfo.fileName.Substring(1, backInfo.fileName.IndexOf("]") - 1);
                                dstFilePath = backInfo.fileName.Substring(0, backInfo.fileName.LastIndexOf('/') + 1);
                                dstFilePath += "tmp";
                                esxi.CreateDirectory(ds, dstFilePath);
                            }
                            string dstPath = dstFilePath + backInfo.fileName.Substring(backInfo.fileName.LastIndexOf('/'));

                            //文件
                            esxi.MoveDatastoreFile(backInfo.fileName, dstPath);
                            //ctk
                            esxi.MoveDatastoreFile(backInfo.fileName.Replace(".vmdk", "-ctk.vmdk"), dstPath.Replace(".vmdk", "-ctk.vmdk"));
                            //磁盘
                            esxi.MoveDatastoreFile(backInfo.fileName.Replace(".vmdk", "-flat.vmdk"), dstPath.Replace(".vmdk", "-flat.vmdk"));
                        }

                        // Here we are just defining a new disk, implicitly a new VMDK
                        newDisk.controllerKey = disk.controllerKey;
                        // New disks get consecutive unit numbers from diskIndex in the order they
                        // appear, and the CvDevice records the chosen number.
                        newDisk.unitNumber = diskIndex++;
                        deviceInfo.UnitNumber = newDisk.unitNumber;
                        newDisk.backing = diskfileBacking;
                        newDisk.capacityInKB = disk.capacityInKB;
                        newDisk.controllerKeySpecified = true;
                        newDisk.unitNumberSpecified = true;

                        // Provisioning flags are copied with their Specified markers, so the new
                        // disk keeps the saved thin or eager-zeroed layout.
                        diskfileBacking.eagerlyScrub = backInfo.eagerlyScrub;
                        diskfileBacking.eagerlyScrubSpecified = backInfo.eagerlyScrubSpecified;
                        diskfileBacking.thinProvisioned = backInfo.thinProvisioned;
                        diskfileBacking.thinProvisionedSpecified = backInfo.thinProvisionedSpecified;

                        change2.device = newDisk;
                        editdevs.Add(change2);

                    }


                }

                // 存储控制器key
                diskControllerInfo.Add(new Tuple<int, Vim25Api.VirtualDevice>(config.hardware.device[i].controllerKey, config.hardware.device[i]));
            }

            // Only added disks appear in the device changes; other saved devices are not included.
            restspec.deviceChange = editdevs.ToArray();

            return restspec;
        }


        private CvDevice GetDevice(List<Tuple<int, Vim25Api.VirtualDevice>> ctrls
            , Dictionary<int, string> dicKeyFiles
            , Vim25Api.VirtualDisk oldDisk)
        {
            // The device summary serves as the default type and is replaced only for the
            // controller types handled below.
            CvDevice deviceInfo = new CvDevice();
            deviceInfo.DeviceType = oldDisk.deviceInfo.summary;

            var backing = (Vim25Api.VirtualDiskFlatVer2BackingInfo)oldDisk.backing;
            deviceInfo.FileName = deviceInfo.FileNameNew = backing.fileName;
            deviceInfo.Key = oldDisk.key;

            // FileNameNew is the current device's file when a device with the same key still
            // exists; otherwise it stays the saved file name.
            if (dicKeyFiles.ContainsKey(oldDisk.key))
                deviceInfo.FileNameNew = dicKeyFiles[oldDisk.key];

            var ctrl = ctrls.Find(c => c.Item2.key == oldDisk.controllerKey);
            if (ctrl == null)
                return deviceInfo;

            string busSign = "";
            // Example: a disk on an LSI Logic controller with bus 0 gets ControllerType "scsi",
            // BusNumber 0 and DeviceType "scsi-hardDisk"; paravirtual, BusLogic and generic SCSI
            // controllers leave the summary type and no bus data.
            if (ctrl.Item2.GetType() == typeof(Vim25Api.VirtualLsiLogicController))
            {
                Vim25Api.VirtualLsiLogicController ctrl1 = (Vim25Api.VirtualLsiLogicController)ctrl.Item2;
                busSign = string.Format("scsi{0}", ctrl1.busNumber);
                deviceInfo.ControllerType = "scsi";
                deviceInfo.BusNumber = ctrl1.busNumber;
                deviceInfo.DeviceType = "scsi-hardDisk";
            }
            else if (ctrl.Item2.GetType() == typeof(Vim25Api.VirtualLsiLogicSASController))
            {
                Vim25Api.VirtualLsiLogicSASController ctrl2 = (Vim25Api.VirtualLsiLogicSASController)ctrl.Item2;
                busSign = string.Format("scsi{0}", ctrl2.busNumber);
                deviceInfo.ControllerType = "scsi";
                deviceInfo.BusNumber = ctrl2.busNumber;
                deviceInfo.DeviceType = "scsi-hardDisk";
            }
            else if (ctrl.Item2.GetType() == typeof(Vim25Api.VirtualIDEController))
            {
                Vim25Api.VirtualIDEController ctrl3 = (Vim25Api.VirtualIDEController)ctrl.Item2;
                busSign = string.Format("ide{0}", ctrl3.busNumber);
                deviceInfo.ControllerType = "ide";
                deviceInfo.BusNumber = ctrl3.busNumber;
                deviceInfo.DeviceType = "ide-hardDisk";
            }
            else if (ctrl.Item2.GetType() == typeof(Vim25Api.VirtualSATAController))
            {
                Vim25Api.VirtualSATAController ctrl4 = (Vim25Api.VirtualSATAController)ctrl.Item2;
                busSign = string.Format("sata{0}", ctrl4.busNumber);
                deviceInfo.ControllerType = "sata";
                deviceInfo.BusNumber = ctrl4.busNumber;
                deviceInfo.DeviceType = "sata-hardDisk";
            }
            else if (ctrl.Item2.GetType() == typeof(Vim25Api.VirtualAHCIController))
            {
                Vim25Api.VirtualAHCIController ctrl5 = (Vim25Api.VirtualAHCIController)ctrl.Item2;
                busSign = string.Format("sata{0}", ctrl5.busNumber);
                deviceInfo.ControllerType = "sata";
                deviceInfo.BusNumber = ctrl5.busNumber;
                deviceInfo.DeviceType = "sata-hardDisk";
            }

            return deviceInfo;
        }
        private void BuildRestoreDevice(Vim25Api.VirtualMachineConfigInfo config, Vim25Api.VirtualDevice[] curdevices)
        {
            // Performs the same scan as the spec builder but only fills restoreDevices; no files
            // are moved and nothing is submitted.
            var editdevs = new List<Vim25Api.VirtualDeviceConfigSpec>();
            Hashtable existdevs = new Hashtable();
            int diskIndex = 0;

            Dictionary<int, string> diskKeyFile = new Dictionary<int, string>();
            var diskControllerInfo = new List<Tuple<int, Vim25Api.VirtualDevice>>();
            // Same indexing of current devices as in the spec builder, including the diskIndex
            // count of leading unit numbers.
            for (int x = 0; x < curdevices.Length; x++)
            {
                existdevs.Add(curdevices[x].key, curdevices[x]);

                // 获取底座信息
                if (curdevices[x].GetType() == typeof(Vim25Api.VirtualDisk))
                {
                    Vim25Api.VirtualDiskFlatVer2BackingInfo backInfo
                                = (Vim25Api.VirtualDiskFlatVer2BackingInfo)curdevices[x].backing;
                    diskKeyFile.Add(curdevices[x].key, backInfo.fileName);

                    if (diskIndex == curdevices[x].unitNumber)
                    {
                        diskIndex++;
                    }
                }
            }

            for (int i = 0; i < config.hardware.device.Length; i++)
            {
                if (config.hardware.device[i].GetType() == typeof(Vim25Api.VirtualDisk))
                {
                    Vim25Api.VirtualDeviceConfigSpec change2 = new Vim25Api.VirtualDeviceConfigSpec();
                    Vim25Api.VirtualDisk disk = (Vim25Api.VirtualDisk)config.hardware.device[i];
                    Vim25Api.VirtualDiskFlatVer2BackingInfo backInfo
                            = (Vim25Api.VirtualDiskFlatVer2BackingInfo)config.hardware.device[i].backing;
                    CvDevice deviceInfo = GetDevice(diskControllerInfo, diskKeyFile, disk);

                    // Provisional unit number: the count of entries already gathered with the same
                    // CtrlPrefix; new disks overwrite it with diskIndex below.
                    deviceInfo.UnitNumber = restoreDevices.Where(d => d.CtrlPrefix == deviceInfo.CtrlPrefix).ToList().Count;
                    deviceInfo.DiskSize = disk.capacityInKB;
                    restoreDevices.Add(deviceInfo);

                    //还原已配置或者新设备
                    if (!existdevs.ContainsKey(config.hardware.device[i].key))
                    {
                        Vim25Api.VirtualDisk newDisk = new Vim25Api.VirtualDisk();
                        Vim25Api.VirtualDiskFlatVer2BackingInfo diskfileBacking = new Vim25Api.VirtualDiskFlatVer2BackingInfo();

                        deviceInfo.IsNew = true;
                        // Example: thin and not eager gives "thin", eager and not thin gives
                        // "eagerzeroedthick", and any other pair, including both false, gives
                        // "zeroedthick".
                        if (!backInfo.eagerlyScrub && backInfo.thinProvisioned) deviceInfo.DiskType = "thin";
                        else if (backInfo.eagerlyScrub && !backInfo.thinProvisioned) deviceInfo.DiskType = "eagerzeroedthick";
                        else deviceInfo.DiskType = "zeroedthick";
                        deviceInfo.DiskName = backInfo.fileName;
                        // The datastore name is the text inside the leading brackets: "[ds1]
                        // vm1/vm1_1.vmdk" gives "ds1".
                        deviceInfo.DataStore = backInfo.fileName.Substring(1, backInfo.fileName.IndexOf("]") - 1);

                        diskfileBacking.fileName = backInfo.fileName;
                        diskfileBacking.diskMode = "persistent";

                        // Here we are just defining a new disk, implicitly a new VMDK
                        newDisk.controllerKey = disk.controllerKey;
                        newDisk.unitNumber = diskIndex++;
                        deviceInfo.UnitNumber = newDisk.unitNumber;
                        newDisk.backing = diskfileBacking;
                        newDisk.capacityInKB = disk.capacityInKB;
                        newDisk.controllerKeySpecified = true;
                        newDisk.unitNumberSpecified = true;

                        diskfileBacking.eagerlyScrub = backInfo.eagerlyScrub;
                        diskfileBacking.eagerlyScrubSpecified = backInfo.eagerlyScrubSpecified;
                        diskfileBacking.thinProvisioned = backInfo.thinProvisioned;
                        diskfileBacking.thinProvisionedSpecified = backInfo.thinProvisionedSpecified;

                        change2.device = newDisk;
                        editdevs.Add(change2);

                    }


                }

                // 存储控制器key
                diskControllerInfo.Add(new Tuple<int, Vim25Api.VirtualDevice>(config.hardware.device[i].controllerKey, config.hardware.device[i]));
            }
        }

        public int Initilize(Dictionary<string, object> vmEntity)
        {
            // Same parsing as the parameterless Initilize, but name, runtime and config come from
            // a preloaded dictionary keyed "name", "runtime" and "config", with no server calls or
            // retries.
            var err = EnumError.ErrorSuccess;
            Hashtable diskCtlIndex = new Hashtable();
            m_listDisks.Clear();
            string debugErr = "0";
            try
            {
                m_strNameFriendly = null;

                debugErr = "1";
                // A missing key throws KeyNotFoundException, which the catch reports as the
                // generic initialisation error with the current debugErr.
                m_strName = vmEntity["name"].ToString();

                debugErr = "3";
                var vmInfo = (Vim25Api.VirtualMachineRuntimeInfo)vmEntity["runtime"];

                debugErr = "5";
                // The connection-state rule matches the server-backed initialisation: anything but
                // connected aborts.
                if (vmInfo.connectionState != Vim25Api.VirtualMachineConnectionState.connected)
                {
                    err = EnumError.ErrorVMBConnectStateAbnormal;
                    throw new Exception("The connection status of the VM is abnormal!:");
                }


                debugErr = "7";
                var info = (Vim25Api.VirtualMachineConfigInfo)vmEntity["config"];
                m_strNameOS = info.guestFullName;
                m_strRealUuid = info.uuid;
                m_strHardwareVersion = info.version ?? string.Empty;

                debugErr = "8";
                // Hardware
                var hardware = info.hardware;
                m_iCpuCore = hardware.numCoresPerSocket;
                m_iCpu = hardware.numCPU;
                // The long cast keeps the byte count 64-bit, as in the other initialisation
                // methods.
                m_iMemorySize = hardware.memoryMB * (long)(1024 * 1024);
                m_llSizeAlloc = hardware.memoryMB * (long)(1024 * 1024);
                m_llSizeReal = hardware.memoryMB * (long)(1024 * 1024);
                m_strVmFile = info.files.vmPathName;

                debugErr = "9";
                var devices = hardware.device;

                if (devices.Length > 0)
                {
                    int iDiskIndex = 0;
                    // Device walk identical to the parameterless Initilize: controllers must
                    // appear before their disks to give a non-zero code, and disk ids follow array
                    // order.
                    foreach (var device in devices)
                    {
                        if (device.GetType() == typeof(Vim25Api.VirtualDisk))
                        {
                            debugErr = "10";
                            Vim25Api.VirtualDisk disk = (Vim25Api.VirtualDisk)device;
                            CvDisk oDisk = null;

                            debugErr = "11";
                            string sMode = "";
                            // OJO:ESXi不给VM权限的话，不能读取VMDK
                            // https://communities.vmware.com/thread/491772
                            // Please check either you are using the vCenter login or able to see the VMDK
                            //  Files before you used the vsphere.

                            if (device.backing.GetType() == typeof(Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo))
                            {
                                debugErr = "12";

                                Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo diskRDM
                                    = (Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo)device.backing;
                                sMode = diskRDM.diskMode;
                                string sChangeId = diskRDM.changeId;

                                string guid = diskRDM.uuid;
                                string controllerId = "Disk" + iDiskIndex;
                                string fileName = diskRDM.fileName;
                                short ctlType = 0;
                                Int64 storageSize = disk.capacityInBytes;
                                Int64 diskUsedSize = disk.capacityInBytes;
                                if (diskCtlIndex.ContainsKey(disk.controllerKey))
                                {
                                    ctlType = (short)diskCtlIndex[disk.controllerKey];
                                }
                                oDisk = new CvDisk(guid, controllerId, fileName, ctlType, storageSize, diskUsedSize, sChangeId);
                                oDisk.m_strBackingType = device.backing == null ? string.Empty : device.backing.GetType().Name;

                            }
                            else
                            {
                                debugErr = "13";
                                Vim25Api.VirtualDiskFlatVer2BackingInfo diskFlat =
                                    (Vim25Api.VirtualDiskFlatVer2BackingInfo)device.backing;
                                sMode = diskFlat.diskMode;
                                string sChangeId = diskFlat.changeId;

                                string guid = diskFlat.uuid;
                                string controllerId = "Disk" + iDiskIndex;
                                string fileName = diskFlat.fileName;
                                short ctlType = 0;
                                Int64 storageSize = disk.capacityInBytes;
                                Int64 diskUsedSize = disk.capacityInBytes;
                                if (diskCtlIndex.ContainsKey(disk.controllerKey))
                                {
                                    ctlType = (short)diskCtlIndex[disk.controllerKey];
                                }
                                oDisk = new CvDisk(guid, controllerId, fileName, ctlType, storageSize, diskUsedSize, sChangeId);
                                oDisk.m_strBackingType = device.backing == null ? string.Empty : device.backing.GetType().Name;
                                // 不需要从extraConfig里面去读取changeId，只需要有就可以了
                                // 下次通过ChangeId获取差异数据时，可以使用这个值
                            }

                            if (sMode.Equals("independent_persistent") || sMode.Equals("independent_nonpersistent"))
                            {
                                oDisk.Independent = true;
                            }
                            else
                            {
                                oDisk.Independent = false;
                            }
                            m_listDisks.Add(oDisk);

                            iDiskIndex++;
                            debugErr = "14";
                        }
                        // count virtual controller ahead of disk
                        else if (device.GetType() == typeof(Vim25Api.VirtualLsiLogicController)
                            || typeof(Vim25Api.VirtualLsiLogicSASController) == device.GetType())
                        {
                            diskCtlIndex.Add(device.key, (short)3);
                        }
                        else if (typeof(Vim25Api.VirtualIDEController) == device.GetType()
                             || typeof(Vim25Api.VirtualSATAController) == device.GetType()
                             || typeof(Vim25Api.VirtualAHCIController) == device.GetType())
                        {
                            diskCtlIndex.Add(device.key, (short)1);
                        }
                        else if (typeof(Vim25Api.ParaVirtualSCSIController) == device.GetType())
                        {
                            diskCtlIndex.Add(device.key, (short)2);
                        }
                        debugErr = "15";


                    }
                }

            }
            catch (Exception ex)
            {
                // Failure handling matches the other variants: the name is cleared and either the
                // explicit code or the generic code with details is recorded.
                m_strName = null;
                if (err != EnumError.ErrorSuccess)
                {
                    m_ErrorInfo.SetErrorInfo((int)err, 0, "");
                    CLog.WriteLine("Initiliaze Virtual Machine error! debugErr:" + debugErr + "; Message: " + ex.Message);
                }
                else
                {
                    err = EnumError.ErrorVMInitiliazeVMaChine;
                    string exErr = "Type: " + ex.GetType().ToString() + "; Message: " + ex.Message.ToString()
                        + ";debugErr:" + debugErr;
                    m_ErrorInfo.SetErrorInfo((int)err, ex.HResult, exErr);
                    CLog.WriteLine(@"Initiliaze Virtual Machine error!  HResult: " +
                        ex.HResult + "; " + exErr);
                }
            }

            return (int)err;
        }
        #endregion
        #endregion
    }
}
