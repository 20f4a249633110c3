/*
 * Drives operations on an ESXi host over HTTPS through the VMHelper web handle: VM registration,
 * power and removal, snapshots, CBT, disks, NFS datastores, folders, and file moves and copies.
 * The constructor captures the address and credentials from ServiceUtil. Every operation except
 * TestSshStatus logs in anew through Login, makes one web call and maps the returned (code,
 * message) tuple to a result. The caller's CErrorInfo is shared: Login writes failures there and
 * several operations record outcomes there, while others return a fresh CErrorInfo. Only
 * RegisterVm, UnregisterVm and MoveFile catch exceptions thrown by the web calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Vim25Api;

namespace VMM65
{
    /// <summary>
    /// the helper to login the host web interface and run operations through it
    /// </summary>
    class FreeEsxiHelper
    {
        
        private ServiceUtil m_svrUtil;
        /// <summary>
        /// Owned by the caller and overwritten by Login and by several operations. After a call it
        /// may hold this call's outcome or an earlier one, depending on the method.
        /// </summary>
        private CErrorInfo m_ErrorInfo;
        /// <summary>
        /// The address and credentials are read once in the constructor, so later changes on the
        /// ServiceUtil are not seen here; every login uses these values.
        /// </summary>
        private string ipAddress = "";
        private string user = "";
        private string pwd = "";
        public FreeEsxiHelper(ServiceUtil m_svrUtil,CErrorInfo m_ErrorInfo)
        {
            this.m_svrUtil = m_svrUtil;
            this.ipAddress = m_svrUtil.GetIpAddr();
            this.user = m_svrUtil.GetUserName();
            this.pwd = m_svrUtil.GetPassword();
            this.m_ErrorInfo = m_ErrorInfo;
        }

        /// <summary>
        /// test if we could login the web
        /// </summary>
        /// <returns></returns>
        public bool TestSshStatus() 
        {
            // Only reports whether the web login succeeds. The handle is discarded and, unlike
            // Login, no error info is recorded and no ping is made.
            Tuple<bool, string, VMHelper.IAmEsxiWeb> ret = VMHelper.AmEsxiWeb.Login($"https://{ipAddress}", user, pwd);

            return ret.Item1;
        }

        /// <summary>
        /// login and get a handler for web api
        /// </summary>
        /// <returns></returns>
        internal VMHelper.IAmEsxiWeb Login() 
        {
            // A new session is opened on every call; nothing is cached between operations.
            Tuple<bool, string, VMHelper.IAmEsxiWeb> ret = VMHelper.AmEsxiWeb.Login($"https://{ipAddress}", user, pwd);

            if (!ret.Item1) 
            {
                // The ping picks the code: 4270 when the host answers and 4272 when it does not,
                // with the web's login message appended either way.
                if (VMHelper.AmPing.Ping(ipAddress)) m_ErrorInfo.SetErrorInfo(4270, 1, "login web failed:" + ret.Item2);
                else m_ErrorInfo.SetErrorInfo(4272, 1, "login web failed:" + ret.Item2);
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                return null;
            }
            else return ret.Item3;
        }

        /// <summary>
        /// reg vm on esxi host via web
        /// </summary>
        /// <param name="cfgPath">configure file</param>
        /// <returns>error code</returns>
        internal int RegisterVm(string cfgPath) 
        {
            // Returns the positive value from the web registration on success. It returns 0 when
            // login fails or the web returns zero or less, and -1 when the call throws. A login
            // failure therefore looks the same as a rejected registration by return value alone.
            VMHelper.IAmEsxiWeb web = Login(); if (web == null) return 0;
            try
            {
                Tuple<long, string> ret = web.RegisterVM(cfgPath);

                if (ret.Item1 > 0)
                {
                    CLog.WriteLine("reg VM success." + ret.Item1);
                    return (int)ret.Item1;
                }
                else
                {
                    m_ErrorInfo.SetErrorInfo(4275, 0, "[FreeEsxiHelper] reg VM failed:" + ret.Item2);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                    return 0;
                }
            }
            catch (Exception ex) 
            {
                m_ErrorInfo.SetErrorInfo(4275, ex.HResult, "[FreeEsxiHelper] register vm via web failed :" + ex.Message);
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                return -1;
            }
        }

        /// <summary>
        /// unreg the vm from esxi host via web
        /// </summary>
        /// <param name="vmid">vm's id</param>
        /// <returns>error code</returns>
        internal bool UnregisterVm(string vmid)
        {
            VMHelper.IAmEsxiWeb web = Login(); if (web == null) return false;
            try
            {
                Tuple<int,string> ret = web.UnregisterVM(vmid);

                // The web reports success with code 0; any other code is recorded as 4275 with the
                // web's message.
                if (ret.Item1 == 0)
                {
                    CLog.WriteLine("unreg VM success."+ vmid);
                    return true;
                }
                else 
                {
                    m_ErrorInfo.SetErrorInfo(4275, 0, "unreg VM failed:" + ret.Item2);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                    return false;
                }
            }
            catch (Exception ex) {
                m_ErrorInfo.SetErrorInfo(4275, ex.HResult, "unregister vm via web failed :" +ex.Message);
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                return false;
            }
        }

        /// <summary>
        /// move a file from src path to dest path, typically used to move the hotcopy file to the backup folder
        /// </summary>
        /// <param name="src">source path</param>
        /// <param name="dest">destination path</param>
        /// <returns>error code</returns>
        internal bool MoveFile(string src,string dest) 
        {
            VMHelper.IAmEsxiWeb web = Login(); if (web == null) return false;
            try
            {
                // The move is done as a rename on the host. False covers login failure, a non-zero
                // code and a thrown exception alike; the shared error info tells them apart.
                Tuple<int, string> ret = web.Rename(src,dest);

                if (ret.Item1 == 0)
                {
                    CLog.WriteLine("rename success.");
                    return true;
                }
                else
                {
                    m_ErrorInfo.SetErrorInfo(4278, 0, "rename failed:" + src+"->"+dest +",message:"+ret.Item2);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                    return false;
                }
            }
            catch (Exception ex)
            {
                m_ErrorInfo.SetErrorInfo(4278, ex.HResult, "rename failed:" + src + "->" + dest + ",message:" + ex.Message);
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                return false;
            }

        }

        /// <summary>
        /// open the CBT for the VM 
        /// </summary>
        /// <param name="vmName">vm's name</param>
        /// <returns>CErrorInfor about the error</returns>
        internal CErrorInfo OpenCBT(string vmid,string vmName, List<string> diskKeys) 
        {
            CErrorInfo err = new CErrorInfo();
            // When login fails, the shared error info already filled by Login is returned.
            // Otherwise a fresh object carries the outcome and the shared one is left unchanged.
            VMHelper.IAmEsxiWeb web = Login(); if (web == null) return m_ErrorInfo;
            VMHelper.OpContext context = new VMHelper.OpContext { VmId = vmid, VmName = vmName };
            // diskKeys must not be null, since AddRange rejects null; an empty list passes no disk
            // keys.
            context.DiskKeys.AddRange(diskKeys);
            Tuple<int, string> info = web.OpenCBT(context);
            if (info.Item1 == 0)
            {
                err.SetErrorInfo(0, 0, "");
            }
            else
            {
                err.SetErrorInfo(4217, 1, "Open CBT failed:" + info.Item2);
            }
            // The outcome is logged on success as well as on failure.
            CLog.WriteLine("    ->" + err.GetErrorInfo());
            return err;

        }

        /// <summary>
        /// create a snap shot for a VM
        /// </summary>
        /// <param name="vmName">vm's name</param>
        /// <returns>CErrorInfor about the error</returns>
        internal CErrorInfo CreateSnapshot(string vmid,string vmName,string snapshotName,string snapshotDescription) 
        {
            CErrorInfo err = new CErrorInfo();
            string fn = new StackFrame(1).GetMethod().Name;

            VMHelper.IAmEsxiWeb web = Login(); if (web == null) return m_ErrorInfo;

            VMHelper.OpContext context = new VMHelper.OpContext
            {
                VmId = vmid,
                VmName = vmName,
                SnapshotName = snapshotName,
                SnapshotDesc = snapshotDescription
            };
            Tuple<bool, string> ret = web.CreateSnapshot(context);
            if (ret.Item1) 
            {
                // On success, the text returned by the web call is kept as the message of the
                // zero-code result, so callers can read it there.
                err.SetErrorInfo(0, 0, ret.Item2);
            } 
            else {
                err.SetErrorInfo(4222, 1, "[FreeEsxi:CreateSS] Create ss via web failed :" + ret.Item2);
            }
            return err;
        }

        /// <summary>
        /// remove a snapshot by id
        /// </summary>
        /// <param name="vmid">vm's id</param>
        /// <param name="snapshotid">snapshot's id</param>
        /// <returns></returns>
        internal CErrorInfo RemoveSnapshot(string vmid,string vmName,string snapshotName,string snapshotid = "") 
        {
            CErrorInfo err = new CErrorInfo();
            VMHelper.IAmEsxiWeb web = Login(); if (web == null) return m_ErrorInfo;

            VMHelper.OpContext ctx = new VMHelper.OpContext {
                VmId = vmid,
                VmName=vmName,
                SnapshotName=snapshotName,
                SnapshotId = "0"
            };
            if (!string.IsNullOrEmpty(snapshotid)) ctx.SnapshotId = snapshotid;
            Tuple<bool, string> ret = web.RemoveSnapshot(ctx);
            if (ret.Item1)
            {
                err.SetErrorInfo(0, 0, "");
            }
            else { 
            err.SetErrorInfo(4244, 1, "Remove ss via web failed :" + ret.Item2);
            }
            return err;
        }

        /// <summary>
        /// close a running vm
        /// </summary>
        /// <param name="vmid">vm's id</param>
        /// <param name="m_strName">vm's config name</param>
        /// <returns></returns>
        internal CErrorInfo CloseVm(string vmid,string m_strName) 
        {
            CErrorInfo err = new CErrorInfo();
            VMHelper.IAmEsxiWeb web = Login(); if (web == null) return m_ErrorInfo;
            // Same close call as PowerOffVM, but the outcome goes into a fresh CErrorInfo and is
            // logged only on failure.
            Tuple<int, string> ret = web.CloseVM(vmid, m_strName);
            if (ret.Item1 == 0)
            {
                err.SetErrorInfo(0, 0, "");
            }
            else 
            {
                err.SetErrorInfo(4219, 1, "close vm failed :" + ret.Item2);
                CLog.WriteLine(err.m_strErrorInfo);
            }
            return err;
        }

        /// <summary>
        /// create a disk file
        /// </summary>
        /// <param name="pa">datastore path</param>
        /// <param name="dt">diskToPlace</param>
        /// <param name="st">the type of disk adapter</param>
        /// <param name="size">the disk's size</param>
        /// <returns></returns>
        internal string CreateDisk(string pa, string dt, string st, long size) 
        {
            // The outcome is stored in the shared error info and its text is returned; on login
            // failure, the text Login stored is returned instead.
            VMHelper.IAmEsxiWeb web = Login(); if (web == null) return m_ErrorInfo.m_strErrorInfo;
            Tuple<int, string> ret = web.CreateDisk(pa, dt, st, size);
            if (ret.Item1 == 0) 
            {
                m_ErrorInfo.SetErrorInfo(0, 0, "");
            } 
            else {
                m_ErrorInfo.SetErrorInfo(4219, 1, "create disk failed :" + ret.Item2);
            }
            return m_ErrorInfo.m_strErrorInfo;
        }

        /// <summary>
        /// mount the nfs
        /// </summary>
        /// <param name="nfsServer">nfs server's ip address</param>
        /// <param name="nfsFolder">the shared folder of nfs</param>
        /// <param name="nfsStoreName">the name to mount in esxi</param>
        /// <returns></returns>
        internal string MountNfsToDatastore(string nfsServer, string nfsFolder, string nfsStoreName) 
        {
            VMHelper.IAmEsxiWeb web = Login(); if (web == null) return m_ErrorInfo.m_strErrorInfo;
            // The trailing true is passed straight through to the web call.
            Tuple<int, string> ret = web.MountNfsToDatastore(nfsServer, nfsFolder, nfsStoreName,true);
            if (ret.Item1 == 0)
            {
                m_ErrorInfo.SetErrorInfo(0, 0, "");
            }
            else
            {
                m_ErrorInfo.SetErrorInfo(4219, 1, "[freeEsxihelper] mount remote NFS failed :" + ret.Item2);
            }
            return m_ErrorInfo.m_strErrorInfo;
        }

        /// <summary>
        /// unmount datastore that is mounted from remote nfs
        /// </summary>
        /// <param name="nfsStoreName">datastore name</param>
        /// <returns></returns>
        internal string UnmountNfsDatastore(string nfsStoreName) 
        {
            VMHelper.IAmEsxiWeb web = Login(); if (web == null) return m_ErrorInfo.m_strErrorInfo;
            Tuple<int, string> ret = web.RemoveNFSDatastore(nfsStoreName);
            if (ret.Item1 == 0)
            {
                m_ErrorInfo.SetErrorInfo(0, 0, "");
            }
            else
            {
                m_ErrorInfo.SetErrorInfo(4219, 1, "[freeEsxiHelper]Unmount NFS failed :" + ret.Item2);
            }
            return m_ErrorInfo.m_strErrorInfo;
        }

        /// <summary>
        /// remove a VM
        /// </summary>
        /// <param name="vExsi">exsi server's info</param>
        /// <param name="vmMor">vm's mor</param>
        /// <returns></returns>
        internal CErrorInfo RemoveVirtualMachine(CvExsi vExsi,ManagedObjectReference vmMor) 
        {
            CErrorInfo err = new CErrorInfo();


            VMHelper.IAmEsxiWeb web = Login(); if (web == null) return m_ErrorInfo;
            // The VM is identified by the managed object reference's Value, so vmMor must not be
            // null; the failure log also carries the raw web code.
            Tuple<int, string> ret = web.RemoveVM(vmMor.Value);
            if (ret.Item1 == 0)
            {
                err.SetErrorInfo(0, 0, "");
            }
            else
            {
                err.SetErrorInfo(5003, 1, "remove vm via web failed :" + ret.Item2);
                CLog.WriteLine($"removeVm->inCode:{ret.Item1},Error:{err.GetErrorInfo()}");

            }
            return err;
        }

        /// <summary>
        /// power off a vm
        /// </summary>
        /// <param name="vmid">the vm's id</param>
        /// <param name="m_strName">the vm's cfgname</param>
        /// <returns></returns>
        internal CErrorInfo PowerOffVM(string vmid, string m_strName) 
        {
            CErrorInfo err = new CErrorInfo();
            VMHelper.IAmEsxiWeb web = Login(); if (web == null) return m_ErrorInfo;
            // Unlike CloseVm, the outcome overwrites the shared error info, which is then
            // returned, so the caller and this helper hold the same object.
            Tuple<int, string> ret = web.CloseVM(vmid.ToString(), m_strName);
            if (ret.Item1 == 0)
            {
                m_ErrorInfo.SetErrorInfo(0, 0, "");
            }
            else
            {
                m_ErrorInfo.SetErrorInfo(4219, 1, "close vm failed :" + ret.Item2);
                CLog.WriteLine("close vm failed :" + ret.Item2);
            }
            return m_ErrorInfo;
        }

        internal int PowerOnVM(string vmid, string m_strName)
        {
            CErrorInfo err = new CErrorInfo();
            // Returns 2 when login fails and 1 once the web call has been made, whatever its code.
            // The power-on outcome itself is only in the shared error info, as 4279 on failure.
            VMHelper.IAmEsxiWeb web = Login(); if (web == null) return 2;
            Tuple<int, string> ret = web.PowerOnVM(vmid.ToString(), m_strName);
            if (ret.Item1 == 0)
            {
                m_ErrorInfo.SetErrorInfo(0, 0, "");
            }
            else
            {
                m_ErrorInfo.SetErrorInfo(4279, 1, "power on vm failed :" + ret.Item2);
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
            }
            return 1;
        }

        internal string Reload(string vmid)
        {
            VMHelper.IAmEsxiWeb web = Login(); if (web == null) return m_ErrorInfo.m_strErrorInfo;
            // An empty string means success. Otherwise the web message is returned with a prefix,
            // and the shared error info is not touched unless login failed.
            Tuple<int, string> ret = web.ReloadConfig(vmid);
            if (ret.Item1 == 0)
            {
                return "";
            }
            else
            {
                return "close vm failed :" + ret.Item2;
            }

        }

        internal string CreateFolder(string folderName)
        {
            VMHelper.IAmEsxiWeb web = Login(); if (web == null) return m_ErrorInfo.m_strErrorInfo;
            // Same pattern as Reload: empty on success, otherwise the web message with a prefix.
            Tuple<int, string> ret = web.CreateFolder(folderName);
            if (ret.Item1 == 0)
            {
                return "";
            }
            else
            {
                return "create folder failed :" + ret.Item2;
            }
        }

        internal string DeleteFoler(string folderFullPath)
        {
            VMHelper.IAmEsxiWeb web = Login(); if (web == null) return m_ErrorInfo.m_strErrorInfo;
            // The folder path is passed to the web call as given; a non-zero code returns the web
            // message with a prefix and leaves the shared error info unchanged.
            Tuple<int, string> ret = web.DeleteFolder(folderFullPath);
            if (ret.Item1 == 0)
            {
                return "";
            }
            else
            {
                return "close vm failed :" + ret.Item2;
            }
        }

        internal bool AddDisks(string vmId, List<VMHelper.FreeDiskInfo> addInfos)
        {
            VMHelper.IAmEsxiWeb web = Login(); if (web == null) return false;
            // addInfos is handed to the web call unchanged; failure is recorded as 4279 and
            // logged.
            Tuple<int, string> ret = web.AddDiskForVM(vmId, addInfos);
            if (ret.Item1 == 0)
            {
                return true;
            }
            else
            {
                m_ErrorInfo.SetErrorInfo(4279, 1, "[FreeEsxi.addDisks] Add disd failed for vm:" + ret.Item2);
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                return false;
            }
        }

        internal bool RefreshVMFS()
        {
            VMHelper.IAmEsxiWeb web = Login(); if (web == null) return false;
            // Triggers a VMFS rescan on the host; the result is true only for web code 0, and any
            // other code is recorded as 4279.
            Tuple<int, string> ret = web.ScanVmfs();
            if (ret.Item1 == 0)
            {
                return true;
            }
            else
            {
                m_ErrorInfo.SetErrorInfo(4279, 1, "add disd failed for vm:" + ret.Item2);
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                return false;
            }

        }

        internal string CopyFileBetweenDatastore(string src, string dst) 
        {
            VMHelper.IAmEsxiWeb web = Login(); if (web == null) return m_ErrorInfo.m_strErrorInfo;
            // Returns an empty string on success. On failure it returns the recorded 4279 text,
            // and on login failure the text Login stored.
            Tuple<int, string> ret = web.CopyFile(src, dst);
            if (ret.Item1 == 0)
            {
                return "";
            }
            else
            {
                m_ErrorInfo.SetErrorInfo(4279, 1, "copy file failed:" + ret.Item2);
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                return m_ErrorInfo.m_strErrorInfo;
            }
        }
    }
}   
