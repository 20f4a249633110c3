/*
 * Wraps one vSphere Web Services session. Init stores the host and credentials, and ClientConnect
 * logs in and keeps the service port and service content in an SvcConnection that every later call
 * goes through, so it must succeed before any property, inventory or task call. Property reads
 * send a PropertyFilterSpec to a property collector; inventory searches add a traversal from the
 * root folder, or a given container, down to VMs and datastores. Task waits either poll the task's
 * info once a second (WaitForTask) or hand the IVsphereTaskWaitOperations members below and a stop
 * check to VsphereTaskWaiter. The stop flag shared by all waits is set by StopTask and cleared
 * only by StartTask.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Vim25Api;

namespace VMM65
{
    /// <summary>
    /// One logged-in session of the vSphere Web Services API: the service port and the service
    /// content it answered at login.
    /// </summary>
    public class SvcConnection
    {
        /// <summary>
        /// Set only by ClientConnect once login has succeeded; Service and ServiceContent just read
        /// these fields.
        /// </summary>
        public VimPortType _service;
        public ServiceContent _sic;

        public VimPortType Service
        {
            get { return _service; }
        }

        public ServiceContent ServiceContent
        {
            get { return _sic; }
        }
    }

    /// <summary>
    /// The connection helper of the VMware engine (after the vSphere SDK samples' ServiceUtil):
    /// connects to a vCenter or ESXi at https://ip:port/sdk, reads properties through the property
    /// collector, finds inventory objects below the root folder and waits for tasks. WaitForTask
    /// answers "sucess" when a task succeeds, as its callers test, else the task's error text.
    /// StopTask makes waits that do not ignore a stop return.
    /// </summary>
    public class ServiceUtil : IVsphereTaskWaitOperations
    {
        /// <summary>
        /// Compare a wait's answer with this constant rather than a literal, since WaitForTask and
        /// LegacyTaskWaitText both return it on success.
        /// </summary>
        public const string TaskSuccess = "sucess";

        private string m_strIp;
        private string m_strUser;
        private string m_strPwd;
        private int m_iPort;
        private SvcConnection m_conn;
        /// <summary>
        /// Volatile because StopTask may be called from another thread while a wait loop or the
        /// VsphereTaskWaiter stop check reads it.
        /// </summary>
        private volatile bool m_bStop;

        public bool m_bvCenter;

        /// <summary>
        /// Only stores the values; nothing connects until ClientConnect, which reads them.
        /// </summary>
        public void Init(string ip, string user, string pwd, int port)
        {
            m_strIp = ip;
            m_strUser = user;
            m_strPwd = pwd;
            m_iPort = port;
        }

        public string GetIpAddr() { return m_strIp; }
        public string GetUserName() { return m_strUser; }
        public string GetPassword() { return m_strPwd; }
        public int GetPort() { return m_iPort; }

        /// <summary>
        /// Null before the first successful ClientConnect and after ClientDisconnect.
        /// </summary>
        public SvcConnection GetSrvConnection()
        {
            return m_conn;
        }

        /// <summary>
        /// Logs in; returns 0, or the error code of a failed connection (4071).
        /// </summary>
        public int ClientConnect()
        {
            try
            {
                string url = "https://" + m_strIp + ":" + (m_iPort > 0 ? m_iPort : 443) + "/sdk";
                var service = new VimPortTypeClient(url);
                // The ServiceInstance reference is fixed, so the service content, including the
                // session manager used for login, can be read before any session exists.
                var sic = service.RetrieveServiceContent(new ManagedObjectReference { type = "ServiceInstance", Value = "ServiceInstance" });
                service.Login(sic.sessionManager, m_strUser, m_strPwd, null);
                // m_conn is replaced only after Login returns, so a failed connect leaves the
                // previous connection, if any, in place.
                m_conn = new SvcConnection { _service = service, _sic = sic };
                return CErrorInfo.COMPLETECODE_SUCCESS;
            }
            catch (Exception ex)
            {
                CLog.WriteLine("connect " + m_strIp + ":" + m_iPort + " failed:" + ex.Message);
                // Every exception, including a rejected login, is reported as the same network
                // error code.
                return RPC.CMN.emErrorCode.ERROR_NET_CONNECT;
            }
        }

        public void ClientDisconnect()
        {
            // Logout failures are only logged, and m_conn is cleared either way, so a dead session
            // never blocks a new one.
            try
            {
                if (m_conn != null)
                    m_conn._service.Logout(m_conn._sic.sessionManager);
            }
            catch (Exception ex)
            {
                CLog.WriteLine("logout failed:" + ex.Message);
            }
            m_conn = null;
        }

        public int Reconnect()
        {
            // Disconnecting first means m_conn is null afterwards if the new login fails.
            ClientDisconnect();
            return ClientConnect();
        }

        /// <summary>
        /// True while the session answers.
        /// </summary>
        public bool CheckNetState()
        {
            try
            {
                // Reading the root folder's name is a cheap round trip; an expired or broken
                // session throws here and gives false.
                return m_conn != null && GetDynamicProperty(m_conn._sic.rootFolder, "name") != null;
            }
            catch (Exception ex)
            {
                CLog.WriteLine("check net state failed:" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Must be called before new waits once StopTask has run, since nothing else clears the
        /// flag and every wait that honours it would stop at its first check.
        /// </summary>
        public void StartTask() { m_bStop = false; }
        public void StopTask() { m_bStop = true; }

        // ---------------- properties ----------------

        /// <summary>
        /// The given properties of one object (all of them when props is null).
        /// </summary>
        public ObjectContent[] GetObjectProperties(ManagedObjectReference collector, ManagedObjectReference mor, string[] props)
        {
            // A null reference gives null without calling the server.
            if (mor == null)
                return null;
            // With props null, pathSet is null and all is true, so every property of the object is
            // returned.
            var spec = new PropertyFilterSpec
            {
                objectSet = new[] { new ObjectSpec { obj = mor, skip = false } },
                propSet = new[] { new PropertySpec { type = mor.type, all = props == null, pathSet = props } },
            };
            // A null collector means the session's default property collector.
            return m_conn._service.RetrieveProperties(new RetrievePropertiesRequest
            {
                _this = collector ?? m_conn._sic.propertyCollector,
                specSet = new[] { spec },
            }).returnval;
        }

        public object GetDynamicProperty(ManagedObjectReference mor, string path)
        {
            // Null when the object or the property is absent, or the property has no value set.
            ObjectContent[] ocs = GetObjectProperties(null, mor, new[] { path });
            if (ocs == null || ocs.Length == 0 || ocs[0].propSet == null)
                return null;
            DynamicProperty dp = ocs[0].propSet.FirstOrDefault(p => p.name == path);
            return dp == null ? null : dp.val;
        }

        public ManagedObjectReference GetMoRefProp(ManagedObjectReference mor, string path)
        {
            // Null also when the property holds something other than a reference.
            return GetDynamicProperty(mor, path) as ManagedObjectReference;
        }

        // ---------------- inventory ----------------

        /// <summary>
        /// The inventory traversal of the SDK samples: folders, datacenters, compute resources,
        /// resource pools and hosts down to virtual machines and datastores.
        /// </summary>
        private static SelectionSpec[] BuildTraversal()
        {
            // Each SelectionSpec refers to a TraversalSpec by name, so every name used here must
            // match one of the specs returned below.
            Func<string, SelectionSpec> sel = name => new SelectionSpec { name = name };
            // rpToRp selects itself, so nested resource pools are walked to any depth.
            var rpToRp = new TraversalSpec { name = "rpToRp", type = "ResourcePool", path = "resourcePool", selectSet = new[] { sel("rpToRp"), sel("rpToVm") } };
            var rpToVm = new TraversalSpec { name = "rpToVm", type = "ResourcePool", path = "vm", selectSet = new SelectionSpec[0] };
            var crToRp = new TraversalSpec { name = "crToRp", type = "ComputeResource", path = "resourcePool", selectSet = new[] { sel("rpToRp"), sel("rpToVm") } };
            var crToH = new TraversalSpec { name = "crToH", type = "ComputeResource", path = "host", selectSet = new[] { sel("hToVm") } };
            var hToVm = new TraversalSpec { name = "hToVm", type = "HostSystem", path = "vm", selectSet = new SelectionSpec[0] };
            var dcToHf = new TraversalSpec { name = "dcToHf", type = "Datacenter", path = "hostFolder", selectSet = new[] { sel("visitFolders") } };
            var dcToVmf = new TraversalSpec { name = "dcToVmf", type = "Datacenter", path = "vmFolder", selectSet = new[] { sel("visitFolders") } };
            var dcToDs = new TraversalSpec { name = "dcToDs", type = "Datacenter", path = "datastore", selectSet = new SelectionSpec[0] };
            // visitFolders selects itself through childEntity, so folders nested at any depth are
            // visited before the datacenter, compute resource and host steps.
            var visitFolders = new TraversalSpec
            {
                name = "visitFolders",
                type = "Folder",
                path = "childEntity",
                selectSet = new[] { sel("visitFolders"), sel("dcToHf"), sel("dcToVmf"), sel("dcToDs"), sel("crToH"), sel("crToRp"), sel("hToVm"), sel("rpToVm") },
            };
            // Every named spec is returned alongside visitFolders so the name references above
            // resolve inside one ObjectSpec.
            return new SelectionSpec[] { visitFolders, dcToVmf, dcToHf, dcToDs, crToH, crToRp, rpToRp, hToVm, rpToVm };
        }

        private ObjectContent[] GetContentsRecursively(ManagedObjectReference root, string type, string[] props, bool all)
        {
            // skip is false, so the starting object is itself returned when it is of the requested
            // type.
            var spec = new PropertyFilterSpec
            {
                objectSet = new[] { new ObjectSpec { obj = root ?? m_conn._sic.rootFolder, skip = false, selectSet = BuildTraversal() } },
                propSet = new[] { new PropertySpec { type = type, all = all, pathSet = props } },
            };
            // The server gives no returnval when nothing matches; an empty array lets callers loop
            // without a null check.
            return m_conn._service.RetrieveProperties(new RetrievePropertiesRequest
            {
                _this = m_conn._sic.propertyCollector,
                specSet = new[] { spec },
            }).returnval ?? new ObjectContent[0];
        }

        /// <summary>
        /// The objects of a type below root (the root folder when null), each as {mor, name}.
        /// </summary>
        public ArrayList GetDecendentMoRefs(ManagedObjectReference root, string type)
        {
            // Each entry is an object[] of {reference, name}; the name is null when the property
            // was not returned.
            var list = new ArrayList();
            foreach (ObjectContent oc in GetContentsRecursively(root, type, new[] { "name" }, false))
            {
                DynamicProperty dp = (oc.propSet ?? new DynamicProperty[0]).FirstOrDefault(p => p.name == "name");
                list.Add(new object[] { oc.obj, dp == null ? null : dp.val });
            }
            return list;
        }

        /// <summary>
        /// The references of the objects of a type below root (the root folder when null). filter
        /// holds pairs {property path, value}: only objects whose property has that text are kept.
        /// </summary>
        public ArrayList GetDecendentMoRefs(ManagedObjectReference root, string type, string[][] filter)
        {
            // Only the property paths named in the filter are fetched; with no filter, name is
            // fetched just to form a property request.
            string[] props = filter == null ? new[] { "name" } : filter.Select(f => f[0]).ToArray();
            var list = new ArrayList();
            foreach (ObjectContent oc in GetContentsRecursively(root, type, props, false))
            {
                // Every pair must match, comparing the value's ToString ordinally: filter
                // {{"name","web01"}} keeps "web01" but not "Web01" or an object with no name.
                if (filter != null && !filter.All(f => oc.propSet != null && oc.propSet.Any(p => p.name == f[0] && p.val != null && p.val.ToString() == f[1])))
                    continue;
                list.Add(oc.obj);
            }
            return list;
        }

        /// <summary>
        /// Every object of a type with the given properties (all of them when props is null).
        /// </summary>
        public Dictionary<ManagedObjectReference, Dictionary<string, object>> getEntitiesByType(string type, string[] props)
        {
            var result = new Dictionary<ManagedObjectReference, Dictionary<string, object>>();
            // all is true only when props is null, so one call can fetch either selected or all
            // properties.
            foreach (ObjectContent oc in GetContentsRecursively(null, type, props, props == null))
            {
                var values = new Dictionary<string, object>();
                foreach (DynamicProperty dp in oc.propSet ?? new DynamicProperty[0])
                    values[dp.name] = dp.val;
                result[oc.obj] = values;
            }
            return result;
        }

        /// <summary>
        /// The objects of a type below container, by name.
        /// </summary>
        public Dictionary<string, List<ManagedObjectReference>> getNamedEntitiesByType(string type, ManagedObjectReference container)
        {
            var result = new Dictionary<string, List<ManagedObjectReference>>();
            foreach (ObjectContent oc in GetContentsRecursively(container, type, new[] { "name" }, false))
            {
                DynamicProperty dp = (oc.propSet ?? new DynamicProperty[0]).FirstOrDefault(p => p.name == "name");
                string name = dp == null ? "" : dp.val as string;
                // VMs that share a name are grouped under it, in the order the server returned
                // them.
                if (!result.ContainsKey(name))
                    result[name] = new List<ManagedObjectReference>();
                result[name].Add(oc.obj);
            }
            return result;
        }

        /// <summary>
        /// Searches the whole inventory from the root folder.
        /// </summary>
        public ManagedObjectReference getEntityByName(string type, string name)
        {
            return getEntityInContainerByName(null, type, name);
        }

        public ManagedObjectReference getEntityInContainerByName(ManagedObjectReference container, string type, string name)
        {
            List<ManagedObjectReference> mors;
            // When several objects share the name, the first one the server returned wins; an
            // unknown name gives null.
            return getNamedEntitiesByType(type, container).TryGetValue(name, out mors) ? mors[0] : null;
        }

        // ---------------- tasks ----------------

        /// <summary>
        /// Waits until the task ends: "sucess" when it succeeded, its error text otherwise. Unless
        /// ignoreStop is set, StopTask ends the wait and cancels the task.
        /// </summary>
        public string WaitForTask(ManagedObjectReference task, bool ignoreStop = false)
        {
            while (true)
            {
                // The whole info is re-read on each pass; a null task makes GetObjectProperties
                // return null, giving the "*" message.
                TaskInfo info = GetDynamicProperty(task, "info") as TaskInfo;
                if (info == null)
                    return "Task info is null for " + (task == null ? "*" : task.Value) + ".";
                // Success and error are tested before the stop flag, so a task that has already
                // ended reports its own result even after StopTask.
                if (info.state == TaskInfoState.success)
                    return TaskSuccess;
                // Falls back to a fixed text when the fault has no localized message.
                if (info.state == TaskInfoState.error)
                    return info.error == null || string.IsNullOrEmpty(info.error.localizedMessage) ? "vSphere task failed." : info.error.localizedMessage;
                if (!ignoreStop && m_bStop)
                {
                    try
                    {
                        // A failed cancel is only logged; the wait still returns "Task canceled."
                        // whether or not the server stopped the task.
                        m_conn._service.CancelTask(task);
                    }
                    catch (Exception ex)
                    {
                        CLog.WriteLine("cancel task failed:" + ex.Message);
                    }
                    return "Task canceled.";
                }
                // Polling once a second means a finished task is seen up to a second late.
                Thread.Sleep(1000);
            }
        }

        internal VsphereTaskWaitResult WaitForTaskResult(ManagedObjectReference task, VsphereTaskWaitOptions options)
        {
            // The lambda reads m_bStop on each call, so a StopTask made after the wait began is
            // still seen by the waiter.
            return new VsphereTaskWaiter(this, CLog.WriteLine).Wait(task, options, () => m_bStop);
        }

        /// <summary>
        /// The text WaitForTask would have answered for the same wait.
        /// </summary>
        internal static string LegacyTaskWaitText(VsphereTaskWaitResult result)
        {
            // A null result gets its own text instead of an exception, so callers can log it like
            // any failure.
            if (result == null)
                return "Task wait returned no result.";
            return result.Success ? TaskSuccess : result.ToDiagnosticText();
        }

        /// <summary>
        /// Uses the caller's cancel check instead of the shared stop flag, so StopTask alone does
        /// not end a cleanup wait.
        /// </summary>
        internal VsphereTaskWaitResult WaitForRestoreCleanupTask(ManagedObjectReference task, Func<bool> cancelled)
        {
            return new VsphereTaskWaiter(this, CLog.WriteLine).Wait(task, VsphereTaskWaitOptions.ForRestoreCleanup(), cancelled);
        }

        /// <summary>
        /// A separate collector keeps the task filter and its update versions off the session's
        /// default collector used by property reads.
        /// </summary>
        ManagedObjectReference IVsphereTaskWaitOperations.CreateTaskCollector()
        {
            return m_conn._service.CreatePropertyCollector(m_conn._sic.propertyCollector);
        }

        ManagedObjectReference IVsphereTaskWaitOperations.CreateTaskFilter(ManagedObjectReference collectorMor, ManagedObjectReference taskMor)
        {
            // Only info.state and info.progress are watched, and the true argument asks for
            // partial updates, so each update carries just what changed.
            var spec = new PropertyFilterSpec
            {
                objectSet = new[] { new ObjectSpec { obj = taskMor, skip = false } },
                propSet = new[] { new PropertySpec { type = "Task", pathSet = new[] { "info.state", "info.progress" } } },
            };
            return m_conn._service.CreateFilter(collectorMor, spec, true);
        }

        /// <summary>
        /// version is the one from the previous UpdateSet, so only changes after it are returned;
        /// maxWaitSeconds bounds each call so the waiter can check cancellation between calls.
        /// </summary>
        UpdateSet IVsphereTaskWaitOperations.WaitForTaskUpdate(ManagedObjectReference collectorMor, string version, int maxWaitSeconds)
        {
            return m_conn._service.WaitForUpdatesEx(collectorMor, version, new WaitOptions { maxWaitSeconds = maxWaitSeconds, maxWaitSecondsSpecified = true });
        }

        /// <summary>
        /// The full TaskInfo is read separately because the filter delivers only state and
        /// progress.
        /// </summary>
        TaskInfo IVsphereTaskWaitOperations.ReadTaskInfo(ManagedObjectReference taskMor)
        {
            return GetDynamicProperty(taskMor, "info") as TaskInfo;
        }

        void IVsphereTaskWaitOperations.DestroyTaskFilter(ManagedObjectReference filterMor)
        {
            m_conn._service.DestroyPropertyFilter(filterMor);
        }

        void IVsphereTaskWaitOperations.DestroyTaskCollector(ManagedObjectReference collectorMor)
        {
            m_conn._service.DestroyPropertyCollector(collectorMor);
        }

        // ---------------- virtual machines ----------------

        /// <summary>
        /// Removes the VM's snapshots named snapName; the VM is found by its BIOS uuid, else by name.
        /// </summary>
        public void RemoveSpecifyVmShotsnap(string ip, string uuid, string vmName, string snapName)
        {
            // A uuid match ends the search at once; a name match is kept only as a fallback while
            // later VMs are still checked for the uuid. Example: VM A named "db" and VM B with the
            // given uuid give B.
            ManagedObjectReference vm = null;
            foreach (var kv in getEntitiesByType("VirtualMachine", new[] { "name", "config.uuid" }))
            {
                object u, n;
                kv.Value.TryGetValue("config.uuid", out u);
                kv.Value.TryGetValue("name", out n);
                if (u as string == uuid) { vm = kv.Key; break; }
                if (vm == null && n as string == vmName) vm = kv.Key;
            }
            // ip is used only in this message.
            if (vm == null)
                throw new Exception("vm " + vmName + " (" + uuid + ") not found on " + ip);
            RemoveSnapshotsByName(vm, snapName);
        }

        public void RemoveSpecifyVmShotsnapByID(string ip, string vmId, string vmName, string snapName)
        {
            // The reference is built straight from the id, so no inventory search is made.
            RemoveSnapshotsByName(new ManagedObjectReference { type = "VirtualMachine", Value = vmId }, snapName);
        }

        private void RemoveSnapshotsByName(ManagedObjectReference vm, string snapName)
        {
            var info = GetDynamicProperty(vm, "snapshot") as VirtualMachineSnapshotInfo;
            var found = new List<ManagedObjectReference>();
            // A depth-first walk with an explicit stack covers every branch of the snapshot tree,
            // so all snapshots with the name are removed, not just the first.
            var stack = new Stack<VirtualMachineSnapshotTree>(info == null || info.rootSnapshotList == null ? new VirtualMachineSnapshotTree[0] : info.rootSnapshotList);
            while (stack.Count > 0)
            {
                VirtualMachineSnapshotTree t = stack.Pop();
                if (t.name == snapName)
                    found.Add(t.snapshot);
                foreach (VirtualMachineSnapshotTree c in t.childSnapshotList ?? new VirtualMachineSnapshotTree[0])
                    stack.Push(c);
            }
            foreach (ManagedObjectReference snap in found)
            {
                // Children are kept and disks consolidated; ignoreStop keeps StopTask from
                // abandoning a removal half way. The first failure throws, leaving any remaining
                // matches in place.
                string ret = WaitForTask(m_conn._service.RemoveSnapshot_Task(snap, false, true), true);
                if (ret != TaskSuccess)
                    throw new Exception("remove snapshot " + snapName + " failed:" + ret);
            }
        }

        /// <summary>
        /// Creates a virtual disk file ("[ds] folder/name.vmdk") of sizeKB; returns "" or the error.
        /// </summary>
        public string AddDisk(string path, string adapterType, string diskType, long sizeKB)
        {
            try
            {
                // Capacity is in kilobytes: a 1 GB disk is 1048576; adapterType and diskType are
                // passed to vSphere unchecked.
                var spec = new FileBackedVirtualDiskSpec { adapterType = adapterType, diskType = diskType, capacityKb = sizeKB };
                ManagedObjectReference task = m_conn._service.CreateVirtualDisk_Task(m_conn._sic.virtualDiskManager, path, null, spec);
                // ignoreStop is set, so StopTask does not cancel disk creation.
                string ret = WaitForTask(task, true);
                return ret == TaskSuccess ? "" : ret;
            }
            catch (Exception ex)
            {
                // Exceptions become the returned text, so callers test for "" instead of catching.
                return ex.Message;
            }
        }
    }
}
