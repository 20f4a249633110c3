// Stand-in for a vCenter/ESXi SOAP endpoint reached through the svcutil client of the vSphere Web Services API: an
// in-process VimPortType that answers from the host model folder (HostModel.md) instead of a remote host. It is
// also the client channel (IContextChannel with the session cookie), and it starts the datastore file service
// (DatastoreFileService) on the endpoint's 127.0.0.1 port, so https://<host>:<port>/folder/... works as on ESXi.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using MOR = Vim25Api.ManagedObjectReference;

namespace Vim25Api
{
    public partial class VimPortTypeClient : VimPortType, IContextChannel, IHttpCookieContainerManager
    {
        static readonly ConcurrentDictionary<string, TaskInfo> Tasks = new ConcurrentDictionary<string, TaskInfo>();
        static readonly ConcurrentDictionary<string, PropertyFilterSpec> Filters = new ConcurrentDictionary<string, PropertyFilterSpec>();
        static readonly ConcurrentDictionary<string, Queue<TaskInfo>> Collectors = new ConcurrentDictionary<string, Queue<TaskInfo>>();
        static int s_taskSeq;

        readonly HostModel m_model;
        readonly Uri m_url;
        string m_session;
        string m_userName;
        CookieContainer m_cookies = new CookieContainer();

        /// <summary>url: the SDK endpoint, e.g. https://127.0.0.1:8443/sdk. root: host model folder (null: the setting).</summary>
        public VimPortTypeClient(string url, string root = null)
        {
            m_url = new Uri(url);
            m_model = new HostModel(root);
            if (m_url.Host == "127.0.0.1" || m_url.Host == "localhost")
                DatastoreFileService.EnsureStarted(m_url.Port, m_model.Root);
        }

        public HostModel Model { get { return m_model; } }

        static MOR Mor(string type, string value) { return new MOR { type = type, Value = value }; }

        internal Inventory Inv()
        {
            if (m_session == null || !DatastoreFileService.Sessions.ContainsKey(m_session))
                throw Fault(new NotAuthenticated(), "The session is not authenticated.");
            return m_model.Load();
        }

        internal static Exception Fault(MethodFault fault, string message)
        {
            var t = typeof(FaultException<>).MakeGenericType(fault.GetType());
            return (Exception)Activator.CreateInstance(t, fault, new FaultReason(message));
        }

        // ---------------- sessions ----------------
        public ServiceContent RetrieveServiceContent(MOR _this)
        {
            var inv = m_model.Load();
            return new ServiceContent
            {
                rootFolder = Mor("Folder", "ha-folder-root"),
                propertyCollector = Mor("PropertyCollector", "ha-property-collector"),
                sessionManager = Mor("SessionManager", "ha-sessionmgr"),
                taskManager = Mor("TaskManager", "ha-taskmgr"),
                fileManager = Mor("FileManager", "ha-nfc-file-manager"),
                virtualDiskManager = Mor("VirtualDiskManager", "ha-vdiskmanager"),
                licenseManager = Mor("LicenseManager", "ha-license-manager"),
                searchIndex = Mor("SearchIndex", "ha-searchindex"),
                hostProfileManager = inv.apiType == "VirtualCenter" ? Mor("HostProfileManager", "HostProfileManager") : null,
                about = About(inv),
            };
        }

        static AboutInfo About(Inventory inv)
        {
            bool vc = inv.apiType == "VirtualCenter";
            return new AboutInfo
            {
                name = vc ? "VMware vCenter Server" : "VMware ESXi",
                fullName = (vc ? "VMware vCenter Server " : "VMware ESXi ") + inv.version + " build-" + inv.build,
                vendor = "VMware, Inc.", version = inv.version, build = inv.build, apiType = inv.apiType,
                apiVersion = inv.version.Substring(0, inv.version.LastIndexOf('.')), osType = vc ? "linux-x64" : "vmnix-x86",
                productLineId = vc ? "vpx" : "embeddedEsx", instanceUuid = vc ? "00000000-0000-0000-0000-000000000001" : null,
                licenseProductName = vc ? "VMware VirtualCenter Server" : "VMware ESX Server", licenseProductVersion = inv.version.Substring(0, 3),
            };
        }

        public UserSession Login(MOR _this, string userName, string password, string locale)
        {
            var inv = m_model.Load();
            if (userName != inv.user || password != inv.password)
                throw Fault(new InvalidLogin(), "Cannot complete login due to an incorrect user name or password.");
            m_session = Guid.NewGuid().ToString();
            m_userName = userName;
            DatastoreFileService.Sessions[m_session] = userName;
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(m_model.Root, "sessions")).FullName, m_session), userName);
            m_cookies.Add(new Uri(m_url.Scheme + "://" + m_url.Authority + "/"), new Cookie("vmware_soap_session", "\"" + m_session + "\"", "/"));
            return new UserSession { key = m_session, userName = userName, fullName = userName, loginTime = DateTime.UtcNow, lastActiveTime = DateTime.UtcNow };
        }

        public void Logout(MOR _this)
        {
            string v;
            if (m_session != null) DatastoreFileService.Sessions.TryRemove(m_session, out v);
            try { if (m_session != null) File.Delete(Path.Combine(m_model.Root, "sessions", m_session)); } catch (IOException) { }
            m_session = null;
        }

        // ---------------- tasks ----------------
        internal MOR RunTask(MOR entity, string descriptionId, Func<object> work)
        {
            string key = "haTask-" + Interlocked.Increment(ref s_taskSeq);
            var info = new TaskInfo
            {
                key = key, task = Mor("Task", key), entity = entity, descriptionId = descriptionId, name = descriptionId.Substring(descriptionId.LastIndexOf('.') + 1),
                state = TaskInfoState.running, cancelable = false, queueTime = DateTime.UtcNow, startTime = DateTime.UtcNow, startTimeSpecified = true,
                reason = new TaskReasonUser { userName = m_userName },
            };
            if (entity != null)
            {
                try { info.entityName = GetProperty(m_model.Load(), entity, "name") as string; } catch (Exception) { }
            }
            Tasks[key] = info;
            try
            {
                object result;
                // The work runs to its end here, under HostModel.Sync, before the task reference
                // is returned, so a caller always gets a task already in success or error; on
                // vSphere the returned task is usually still queued or running and has to be
                // polled or watched until it finishes.
                lock (HostModel.Sync) result = work();
                info.result = result;
                info.progress = 100; info.progressSpecified = true;
                info.state = TaskInfoState.success;
            }
            catch (Exception ex)
            {
                MethodFault fault = null;
                var detail = ex.GetType().GetProperty("Detail");
                if (ex is FaultException && detail != null) fault = detail.GetValue(ex) as MethodFault;
                info.error = new LocalizedMethodFault { fault = fault ?? new SystemError { reason = ex.Message }, localizedMessage = ex is FaultException ? ((FaultException)ex).Reason.ToString() : ex.Message };
                info.state = TaskInfoState.error;
            }
            info.completeTime = DateTime.UtcNow; info.completeTimeSpecified = true;
            foreach (var q in Collectors.Values) lock (q) q.Enqueue(info);
            return info.task;
        }

        public void CancelTask(MOR _this)
        {
            Inv();
            TaskInfo info;
            if (!Tasks.TryGetValue(_this.Value, out info)) throw Fault(new ManagedObjectNotFound { obj = _this }, "The object has already been deleted or has not been completely created");
            // Tasks run to the end when they are started, so there is nothing left to cancel.
            if (info.state == TaskInfoState.success || info.state == TaskInfoState.error)
                throw Fault(new InvalidState(), "The operation is not allowed in the current state.");
        }

        public MOR CreateCollectorForTasks(MOR _this, TaskFilterSpec filter)
        {
            Inv();
            string key = "session[" + m_session + "]taskCollector" + Interlocked.Increment(ref s_taskSeq);
            var q = new Queue<TaskInfo>();
            foreach (var t in Tasks.Values.OrderBy(t => t.queueTime))
                if (Matches(filter, t)) q.Enqueue(t);
            Collectors[key] = q;
            return Mor("TaskHistoryCollector", key);
        }

        /// <summary>
        /// Only the state list of the filter is applied; entity, time, user and the other
        /// TaskFilterSpec criteria are ignored here, whereas vSphere applies them when it fills the
        /// collector.
        /// </summary>
        static bool Matches(TaskFilterSpec f, TaskInfo t)
        {
            if (f == null) return true;
            if (f.state != null && f.state.Length > 0 && !f.state.Contains(t.state)) return false;
            return true;
        }

        public ReadNextTasksResponse ReadNextTasks(ReadNextTasksRequest request)
        {
            Inv();
            Queue<TaskInfo> q;
            if (!Collectors.TryGetValue(request._this.Value, out q)) throw Fault(new ManagedObjectNotFound { obj = request._this }, "The object has already been deleted or has not been completely created");
            var list = new List<TaskInfo>();
            lock (q) while (q.Count > 0 && list.Count < request.maxCount) list.Add(q.Dequeue());
            return new ReadNextTasksResponse { returnval = list.Count == 0 ? null : list.ToArray() };
        }

        // ---------------- property collector ----------------
        public RetrievePropertiesResponse RetrieveProperties(RetrievePropertiesRequest request)
        {
            var inv = Inv();
            var r = Retrieve(inv, request.specSet);
            return new RetrievePropertiesResponse { returnval = r.ToArray() };
        }

        /// <summary>
        /// The options argument is ignored and no token is set, so every matching object comes back
        /// in one result; on vSphere a large result can be split into pages that
        /// ContinueRetrievePropertiesEx fetches.
        /// </summary>
        public RetrievePropertiesExResponse RetrievePropertiesEx(RetrievePropertiesExRequest request)
        {
            var inv = Inv();
            var r = Retrieve(inv, request.specSet);
            return new RetrievePropertiesExResponse { returnval = r.Count == 0 ? null : new RetrieveResult { objects = r.ToArray() } };
        }

        List<ObjectContent> Retrieve(Inventory inv, PropertyFilterSpec[] specSet)
        {
            var result = new List<ObjectContent>();
            foreach (var spec in specSet ?? new PropertyFilterSpec[0])
            {
                var objs = new List<MOR>();
                var named = new Dictionary<string, TraversalSpec>();
                foreach (var os in spec.objectSet ?? new ObjectSpec[0]) CollectNames(os.selectSet, named);
                foreach (var os in spec.objectSet ?? new ObjectSpec[0])
                {
                    if (os.obj == null) continue;
                    object probe;
                    if (PropertyNames.ContainsKey(os.obj.type) && !AllProperties(os.obj.type).Any(p => TryGetProperty(inv, os.obj, p, out probe)))
                        throw Fault(new ManagedObjectNotFound { obj = os.obj }, "The object 'vim." + os.obj.type + ":" + os.obj.Value + "' has already been deleted or has not been completely created");
                    if (!os.skip) Add(objs, os.obj);
                    Traverse(inv, os.obj, os.selectSet, named, objs, new HashSet<string>());
                }
                foreach (var obj in objs)
                {
                    var props = new List<DynamicProperty>();
                    bool matched = false;
                    foreach (var ps in spec.propSet ?? new PropertySpec[0])
                    {
                        if (!IsA(obj.type, ps.type)) continue;
                        matched = true;
                        IEnumerable<string> paths = ps.all ? AllProperties(obj.type) : (ps.pathSet ?? new string[0]);
                        foreach (var path in paths)
                        {
                            if (props.Any(p => p.name == path)) continue;
                            object val;
                            if (TryGetProperty(inv, obj, path, out val) && val != null) props.Add(new DynamicProperty { name = path, val = val });
                        }
                    }
                    if (matched) result.Add(new ObjectContent { obj = obj, propSet = props.ToArray() });
                }
            }
            return result;
        }

        static void Add(List<MOR> objs, MOR m)
        {
            if (!objs.Any(o => o.type == m.type && o.Value == m.Value)) objs.Add(m);
        }

        static void CollectNames(SelectionSpec[] set, Dictionary<string, TraversalSpec> named)
        {
            if (set == null) return;
            foreach (var s in set)
            {
                var ts = s as TraversalSpec;
                if (ts == null) continue;
                if (!string.IsNullOrEmpty(ts.name) && !named.ContainsKey(ts.name)) { named[ts.name] = ts; CollectNames(ts.selectSet, named); }
                else if (string.IsNullOrEmpty(ts.name)) CollectNames(ts.selectSet, named);
            }
        }

        void Traverse(Inventory inv, MOR obj, SelectionSpec[] set, Dictionary<string, TraversalSpec> named, List<MOR> objs, HashSet<string> seen)
        {
            if (set == null) return;
            foreach (var s in set)
            {
                var ts = s as TraversalSpec;
                if (ts == null && s != null && s.name != null) named.TryGetValue(s.name, out ts);
                if (ts == null || !IsA(obj.type, ts.type)) continue;
                string mark = obj.type + ":" + obj.Value + "/" + (ts.name ?? ts.path);
                if (!seen.Add(mark)) continue;
                object val;
                if (!TryGetProperty(inv, obj, ts.path, out val) || val == null) continue;
                var targets = val is MOR ? new[] { (MOR)val } : (val as MOR[]) ?? new MOR[0];
                foreach (var t in targets)
                {
                    if (!ts.skip) Add(objs, t);
                    Traverse(inv, t, ts.selectSet, named, objs, seen);
                }
            }
        }

        static readonly string[] Entities = { "Folder", "Datacenter", "ComputeResource", "ClusterComputeResource", "ResourcePool", "HostSystem", "VirtualMachine", "Datastore", "Network" };

        static bool IsA(string objType, string type)
        {
            if (objType == type) return true;
            if (type == "ManagedEntity") return Entities.Contains(objType);
            return type == "ComputeResource" && objType == "ClusterComputeResource";
        }

        internal object GetProperty(Inventory inv, MOR obj, string path)
        {
            object v;
            TryGetProperty(inv, obj, path, out v);
            return v;
        }

        bool TryGetProperty(Inventory inv, MOR obj, string path, out object val)
        {
            val = null;
            if (string.IsNullOrEmpty(path)) return false;
            var parts = path.Split('.');
            int used;
            object cur = RootProperty(inv, obj, parts, out used);
            if (used == 0) return false;
            for (int i = used; i < parts.Length && cur != null; i++)
            {
                var f = cur.GetType().GetField(parts[i], BindingFlags.Public | BindingFlags.Instance);
                if (f == null) return false;
                cur = f.GetValue(cur);
            }
            val = cur;
            return true;
        }

        // ---------------- change notifications ----------------
        /// <summary>A collector of this session; its filters are the session's (one collector's view is the session's).</summary>
        public MOR CreatePropertyCollector(MOR _this)
        {
            Inv();
            return Mor("PropertyCollector", "session[" + m_session + "]collector" + Interlocked.Increment(ref s_taskSeq));
        }

        /// <summary>
        /// This stub only checks the session, and filters made through this collector stay in
        /// place; on vSphere, destroying a property collector also destroys its filters.
        /// </summary>
        public void DestroyPropertyCollector(MOR _this) { Inv(); }

        /// <summary>
        /// The partialUpdates flag and the collector in _this are ignored: the filter is keyed only
        /// by session, so WaitForUpdatesEx on any collector of the session reports it.
        /// </summary>
        public MOR CreateFilter(MOR _this, PropertyFilterSpec spec, bool partialUpdates)
        {
            Inv();
            string key = "session[" + m_session + "]filter" + Interlocked.Increment(ref s_taskSeq);
            Filters[key] = spec;
            return Mor("PropertyFilter", key);
        }

        public void DestroyPropertyFilter(MOR _this)
        {
            PropertyFilterSpec s;
            Filters.TryRemove(_this.Value, out s);
        }

        /// <summary>
        /// The first call (version "") reports the filtered objects as they are; tasks of this host finish when they
        /// are started, so later calls have no change to report and return null as a wait that timed out does.
        /// </summary>
        public UpdateSet WaitForUpdatesEx(MOR _this, string version, WaitOptions options)
        {
            // The options are ignored: the call returns at once instead of waiting up to
            // maxWaitSeconds, and it returns an empty filter set rather than waiting when the
            // session has no filter.
            var inv = Inv();
            if (!string.IsNullOrEmpty(version)) return null;
            var fus = new List<PropertyFilterUpdate>();
            foreach (var kv in Filters.Where(f => f.Key.StartsWith("session[" + m_session + "]")))
            {
                var ocs = Retrieve(inv, new[] { kv.Value });
                fus.Add(new PropertyFilterUpdate
                {
                    filter = Mor("PropertyFilter", kv.Key),
                    objectSet = ocs.Select(o => new ObjectUpdate
                    {
                        kind = ObjectUpdateKind.enter, obj = o.obj,
                        changeSet = o.propSet.Select(p => new PropertyChange { name = p.name, op = PropertyChangeOp.assign, val = p.val }).ToArray(),
                    }).ToArray(),
                });
            }
            return new UpdateSet { version = "1", filterSet = fus.ToArray() };
        }

        public void CancelWaitForUpdates(MOR _this) { Inv(); }

        // ---------------- IContextChannel (the session cookie is what callers read) ----------------
        public CookieContainer CookieContainer { get { return m_cookies; } set { m_cookies = value; } }
        public T GetProperty<T>() where T : class { return this as T; }
        public bool AllowOutputBatching { get; set; }
        public IInputSession InputSession { get { return null; } }
        public EndpointAddress LocalAddress { get { return null; } }
        public TimeSpan OperationTimeout { get; set; }
        public IOutputSession OutputSession { get { return null; } }
        public EndpointAddress RemoteAddress { get { return new EndpointAddress(m_url); } }
        public string SessionId { get { return m_session; } }
        /// <summary>
        /// The channel state follows the login, not Open or Close: it is Created until Login sets a
        /// session and Opened after, and none of the declared events is ever raised.
        /// </summary>
        public CommunicationState State { get { return m_session == null ? CommunicationState.Created : CommunicationState.Opened; } }
        public IExtensionCollection<IContextChannel> Extensions { get { return null; } }
        public event EventHandler Closed, Closing, Faulted, Opened, Opening;
        /// <summary>
        /// Abort, Close and Dispose log the session out, which ends it in the shared session table
        /// and deletes its file; closing a real WCF channel drops only the connection and leaves
        /// the server session alive until it times out or Logout is called.
        /// </summary>
        public void Abort() { Logout(null); }
        public void Close() { Logout(null); }
        public void Close(TimeSpan timeout) { Logout(null); }
        public IAsyncResult BeginClose(AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public IAsyncResult BeginClose(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public void EndClose(IAsyncResult result) { throw new NotSupportedException(); }
        /// <summary>
        /// Open does nothing here, since there is no connection to set up; the calls are answered
        /// in-process whether or not Open was called.
        /// </summary>
        public void Open() { }
        public void Open(TimeSpan timeout) { }
        public IAsyncResult BeginOpen(AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public IAsyncResult BeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
        public void EndOpen(IAsyncResult result) { throw new NotSupportedException(); }
        public void Dispose() { Logout(null); }
    }
}
