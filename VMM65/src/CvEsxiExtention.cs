/*
 * Drives one ESXi host through a ServiceUtil vSphere connection. It looks up, registers,
 * unregisters and deletes virtual machines; lists and mounts datastores; copies, moves, deletes
 * and HTTP-transfers datastore files; and polls task progress. Datastore paths use the "[name]
 * relative/path" form: the bracketed name is matched against the cached datastore list, then
 * VsphereDsPlacementResolver turns it into the datacenter reference that the file and disk
 * managers need. The caches and error record come from SetVariable, and the datastore cache must
 * be filled, e.g. by UpdateDatastore, before path-based operations can resolve anything. Most
 * operations return an empty string on success and a failure message otherwise, after waiting on
 * the server task where one is started.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

using VMHelper;
using Vim25Api;
using CSharpRPC;
using System.Net;

namespace VMM65
{
    /// <summary>
    /// Virtualmachine Manager 6.5 holder of VMware Esxi.
    /// </summary>
    public class CvEsxiExtention
    {
        /// <summary>
        /// Connection helper behind all property reads, server calls and HTTP credentials in this
        /// class.
        /// </summary>
        private ServiceUtil m_svrUtil = null;
        /// <summary>
        /// Host the class is bound to; VM enumeration, datastore listing, NFS and registration
        /// calls all start from this reference, and UpdateDatastore and ListDatastore report an
        /// error when it is null.
        /// </summary>
        private ManagedObjectReference m_host = null;
        bool m_bIsInVCenter = false;

        /// <summary>
        /// Shared cache of CvDatastore objects, held by reference from SetVariable; UpdateDatastore
        /// refills it, and the FindDiskDatastore overloads and both path resolvers search it, so a
        /// stale cache makes path-based operations fail to resolve.
        /// </summary>
        ArrayList m_lstDatastores = null;
        /// <summary>
        /// Shared list of CVirtualMachine objects; UnregisterVM and DeleteVM remove the matching
        /// entry by managed object value after their server call completes without error.
        /// </summary>
        ArrayList m_lstVMachine = null;
        /// <summary>
        /// Error record written by lookups and UpdateDatastore; GetSpecificVirtualMachine and
        /// GetSpecificVM replace the reference with a failed proxy's own error object, so
        /// afterwards it may no longer be the instance passed to SetVariable.
        /// </summary>
        CErrorInfo m_ErrorInfo = null;

        /// <summary>
        /// Only stores its arguments; no server call happens until a method is used.
        /// </summary>
        public CvEsxiExtention(ServiceUtil serUtil, ManagedObjectReference host, bool bIsInVCenter)
        {
            m_svrUtil = serUtil;
            m_host = host;
            m_bIsInVCenter = bIsInVCenter;
        }
        /// <summary>
        /// Must run before methods that touch the caches or the error record, which otherwise stay
        /// null: the resolvers then throw InvalidOperationException and other methods fail on null
        /// access. The three objects are kept as references, so changes made here are visible to
        /// the caller that owns them.
        /// </summary>
        internal void SetVariable(ArrayList m_lstDatastores, ArrayList m_lstVMachine, CErrorInfo m_ErrorInfo)
        {
            this.m_lstDatastores = m_lstDatastores;
            this.m_lstVMachine = m_lstVMachine;
            this.m_ErrorInfo = m_ErrorInfo;
        }

        /// <summary>
        /// Treats the VM as valid when the lightweight InitilizeTiny succeeds, or when it fails but
        /// still filled in a name. The reference is built straight from vmid, e.g. 42 becomes a
        /// VirtualMachine reference with value "42", without checking it against the host's VM
        /// list.
        /// </summary>
        public bool CheckVmIsValid(int vmid, string strVmName)
        {
            CVirtualMachine cvm = null;
            int error = 0;
            ManagedObjectReference mor = new ManagedObjectReference();
            mor.type = "VirtualMachine";
            mor.Value = vmid.ToString();

            CVirtualMachine tmpVM = new CVirtualMachine(mor, this.m_svrUtil, m_host);
            error = tmpVM.InitilizeTiny();
            if (error == 0)
                return true;
            return String.IsNullOrEmpty(tmpVM.m_strName) == false;
        }
        /// <summary>
        /// Get the specific virtual machine inversed vim Api call
        /// </summary>
        /// <param name="vmid">virtual machine id of vim Api</param>
        /// <param name="strVmName">virtual machine name</param>
        /// <param name="svmid">virtual machine alias name for vcenter</param>
        /// <returns></returns>
        public Tuple<string, CVirtualMachine> GetSpecificVirtualMachine(int vmid, string strVmName, string svmid = null)
        {
            CVirtualMachine cvm = null;
            int error = 0;
            CLog.WriteLine("Get Specific VMId:" + (string.IsNullOrEmpty(svmid) ? vmid.ToString() : svmid));
            ManagedObjectReference mor = new ManagedObjectReference();
            mor.type = "VirtualMachine";
            mor.Value = vmid.ToString();
            // A non-empty svmid replaces the numeric vmid as the reference value, allowing
            // identifiers that are not numbers.
            if (!string.IsNullOrEmpty(svmid))
                mor.Value = svmid;
            string strErrorInfo = "";
            int Cnt = 0;
            do
            {
                var proxy = new CVirtualMachine(mor, this.m_svrUtil, m_host);
                error = proxy.Initilize();
                if (error == 0)
                {
                    cvm = proxy;
                    // Resets the shared error record on success; this needs SetVariable to have
                    // supplied it.
                    m_ErrorInfo.SetErrorInfo((int)EnumError.ErrorSuccess, 1, "");
                    break;
                }
                Cnt++;
                // Keeps the failed proxy's error object so callers reading the shared record see
                // why the attempt failed.
                m_ErrorInfo = proxy.GetErrorInfo();
                strErrorInfo = m_ErrorInfo.m_strErrorInfo;
                System.Threading.Thread.Sleep(1000);

            } while (Cnt <= 3);

            return new Tuple<string, CVirtualMachine>(strErrorInfo, cvm);
        }
        /// <summary>
        /// Scans every VM on the host, reading each one's summary, and returns the first whose name
        /// equals strVmName exactly and whose identifier matches strVmUUid, fully initialised;
        /// errors are logged and null is returned. The identifier is the config uuid alone or
        /// joined to the reference value with "_", and a prefix also matches: for uuid "abc" and
        /// reference "12", inputs "abc_12", "abc" and "abc_" all match, and an empty strVmUUid
        /// matches any VM with the right name.
        /// </summary>
        public CVirtualMachine GetSpecificVM(string strVmUUid, string strVmName)
        {
            CVirtualMachine cvm = null;
            int error = 0;
            CLog.WriteLine("Get Specific VM :" + strVmUUid);
            try
            {
                ObjectContent[] objcontent = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "vm" });

                ObjectContent OC = objcontent[0];
                if (OC == null || OC.propSet.Length == 0)
                {
                    // Setting error before throwing sends the catch to the short log branch; only
                    // the deliberate throws in this method leave error non-zero.
                    error = 0x10ff;//virtual machine list null
                    throw new Exception("Get VirtualMachines Faild!");
                }

                DynamicProperty DP = OC.propSet[0];
                ManagedObjectReference[] machines = (ManagedObjectReference[])DP.val;
                foreach (ManagedObjectReference mr in machines)
                {
                    objcontent = m_svrUtil.GetObjectProperties(null, mr, new String[] { "summary" });
                    OC = objcontent[0];

                    // VMs whose summary cannot be read are skipped rather than failing the whole
                    // scan.
                    if (OC == null || OC.propSet == null || OC.propSet.Length == 0)
                    {
                        continue;
                    }
                    DP = OC.propSet[0];
                    VirtualMachineSummary vmsm = DP.val as VirtualMachineSummary;

                    string strGetUUid = vmsm.config.uuid + "_" + mr.Value;
                    string strGetUUid2 = vmsm.config.uuid;
                    if ((strGetUUid == strVmUUid || strGetUUid2 == strVmUUid || strGetUUid.StartsWith(strVmUUid))
                        && vmsm.config.name == strVmName)
                    {
                        // Only the matched VM is fully initialised; an initialisation failure
                        // copies its error info and aborts the scan instead of trying further
                        // candidates.
                        CVirtualMachine tmp = new CVirtualMachine(mr, this.m_svrUtil, m_host);
                        error = tmp.Initilize();
                        if (error == 0)
                        {
                            cvm = tmp;
                            break;
                        }
                        else
                        {
                            m_ErrorInfo = tmp.GetErrorInfo();
                            throw new Exception("Get VirtualMachine '" + strVmUUid + "' Faild!");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A zero error means an unexpected exception, such as an empty result array or a
                // failed cast, so its type and HResult are logged as well.
                if (error != 0)
                    CLog.WriteLine("Get VirtualMachine error! HResult: " + e.Message.ToString());
                else
                {
                    string message = "Type: " + e.GetType().ToString() + ";" + "Message: " + e.Message.ToString() + ";";
                    CLog.WriteLine("Get VirtualMachine error! HResult: " + e.HResult + "; " + message);
                }
            }
            return cvm;
        }

        /// <summary>
        /// refresh the datastore list
        /// if no datastore will be removed, and retrieveDeviceInfo is false, user could call this function when in a loop with no specific delay in ms.
        /// </summary>
        /// <returns></returns>
        public int UpdateDatastore(bool retrieveNfs=false)
        {
            EnumError error = EnumError.ErrorSuccess;
            m_lstDatastores.Clear();
            try
            {
                // A null host is flagged before the throw so the catch stores the code with 0
                // instead of the exception's HResult and text.
                if (m_host == null)
                {
                    error = EnumError.ErrorVMExsiUpdata;
                    throw new Exception("[CvEsxi:UpdateDatastore]Invaild ManagedObjectReference!");
                }

                ObjectContent[] objcontent = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "datastore" });

                // A missing result or property value fails here through indexing or the cast and
                // is reported by the catch as ErrorVMExsiUpdata.
                ObjectContent OC = objcontent[0];
                DynamicProperty DP = OC.propSet[0];
                ManagedObjectReference[] datastores = (ManagedObjectReference[])DP.val;

                foreach (ManagedObjectReference mr in datastores)
                {
                    CvDatastore tmp = new CvDatastore(mr, m_svrUtil);
                    tmp.Update(retrieveNfs);//not update device info while refreshing datastore, this will be done in a while schedule if exist.
                    m_lstDatastores.Add(tmp);
                }

            }
            catch (Exception e)
            {
                if (error != EnumError.ErrorSuccess)
                {
                    m_ErrorInfo.SetErrorInfo((Int32)error, 0);
                    CLog.WriteLine("Update Exsi datastore error! Message: " + e.Message.ToString());
                }
                else
                {
                    error = EnumError.ErrorVMExsiUpdata;
                    string message = "[CvEsxi:UpdateDatastore]Type: " + e.GetType().ToString() + ";" + "Message: " + e.Message.ToString() + ";";
                    m_ErrorInfo.SetErrorInfo((Int32)error, e.HResult, message);
                    CLog.WriteLine("Update Exsi datastore error! HResult: " + e.HResult + "; " + message);
                }
            }
            return (Int32)error;
        }

        /// <summary>
        /// in native dll sometimes need to mount nfs share to esxi
        /// </summary>
        /// <param name="nfsServer"></param>
        /// <param name="nfsPath"></param>
        /// <param name="datastoreName"></param>
        /// <returns></returns>
        public string MountNfsToDatastore(string nfsServer, string nfsPath, string datastoreName,string userName=null,string pwd=null)
        {
            ManagedObjectReference mor = new ManagedObjectReference();
            mor.type = "HostSystem";
            // Only the value is taken from m_host; the type is set to HostSystem for the property
            // request.
            mor.Value = m_host.Value;

            ObjectContent[] dsContent = RetrieveProperties(mor, "configManager.datastoreSystem");
            var ds = (ManagedObjectReference)dsContent[0].propSet[0].val;

            // Set up the NAS datastore specification.
            var nasSpec = new HostNasVolumeSpec
            {
                remoteHost = nfsServer,
                remotePath = nfsPath,
                localPath = datastoreName,
                accessMode = "readWrite"
            };
            // Credentials are attached only for a non-empty user name; the password is passed as
            // given, even when null.
            if (!string.IsNullOrEmpty(userName))
            {
                nasSpec.userName = userName;
                nasSpec.password = pwd;
            }
            try
            {
                VimPortType service = m_svrUtil.GetSrvConnection()._service;
                ManagedObjectReference dsRef = service.CreateNasDatastore(ds, nasSpec);
                if (dsRef == null)
                {
                    CLog.WriteLine("CreateNasDatastore returned a null datastore reference.");
                    return "CreateNasDatastore returned a null datastore reference.";
                }

                CLog.WriteLine($"NFS Datastore '{datastoreName}' created and mounted successfully.");
                return "";
            }
            catch (Exception ex)
            {
                // The full exception text, including the stack trace, follows the "Error:" prefix.
                return "Error:"+ ex.ToString();
            }
        }

        /// <summary>
        /// Removes one datastore through the host's datastore system and waits for the task.
        /// Returns an empty string on success, the task's result text on failure, or the exception
        /// text, without the "Error:" prefix MountNfsToDatastore uses. As in mounting, the
        /// datastore-system lookup runs outside the try.
        /// </summary>
        public string RemoveNfsDatastore(ManagedObjectReference dsRef)
        {
            // Create a request for removing a datastore.
            ManagedObjectReference mor = new ManagedObjectReference();
            mor.type = "HostSystem";
            mor.Value = m_host.Value;

            ObjectContent[] dsContent = RetrieveProperties(mor, "configManager.datastoreSystem");
            var ds = (ManagedObjectReference)dsContent[0].propSet[0].val;
            // The Ex request takes an array; only dsRef is passed, aimed at the host's datastore
            // system.
            var request = new RemoveDatastoreEx_TaskRequest
            {
                datastore = new ManagedObjectReference[] { dsRef },
                _this = ds
            };

            try
            {
                VimPortType service = m_svrUtil.GetSrvConnection()._service;
                RemoveDatastoreEx_TaskResponse response = service.RemoveDatastoreEx_Task(request);
                string strTaskResult = m_svrUtil.WaitForTask(response.returnval, false);
                // Success is recognised only by this exact string from WaitForTask; any other text
                // is treated as the failure message, and the other task-based methods here compare
                // against the same string.
                if (strTaskResult.Equals("sucess"))
                {
                    CLog.WriteLine($"remove NFS Datastore '{dsRef.Value}' successfully.");
                    return "";
                }
                else
                {
                    CLog.WriteLine($"Failed to remove NFS Datastore '{dsRef.Value}':{strTaskResult}");
                    return strTaskResult;
                }
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }
        /// <summary>
        /// Reads the named properties of a single object with one RetrievePropertiesEx call, using
        /// objRef.type as the property type, so that type must be set correctly. Callers index
        /// objects[0].propSet[0] directly, so an empty or missing result shows up as an exception
        /// in the caller.
        /// </summary>
        public ObjectContent[] RetrieveProperties(ManagedObjectReference objRef, params string[] properties)
        {
            var spec = new PropertyFilterSpec
            {
                // Specify the objects from which to retrieve data via their managed object reference (MoRef)
                objectSet = new ObjectSpec[] { new ObjectSpec { obj = objRef } },

                // Specify the properties to retrieve from those objects specified above
                propSet = new PropertySpec[] { new PropertySpec { type = objRef.type, pathSet = properties } }
            };

            // This RetrieveOptions::options specification will no longer be used
            // in a future release of the vSphere API in favor of 
            // PropertyCollector::ContinueRetrievePropertiesEx
            var retrieveOptions = new RetrieveOptions();

            var request = new RetrievePropertiesExRequest
            {
                _this = m_svrUtil.GetSrvConnection().ServiceContent.propertyCollector,
                specSet = new PropertyFilterSpec[] { spec },
                options = retrieveOptions
            };

            // Retrieve from server
            RetrievePropertiesExResponse response = m_svrUtil.GetSrvConnection().Service.RetrievePropertiesEx(request);

            return response.returnval.objects;
        }

        /// <summary>
        /// in native dll sometimes we just need to supply a vmx file path to registerer it.
        /// </summary>
        /// <param name="vmxFilePath"></param>
        /// <param name="vmName"></param>
        /// <returns></returns>
        public string RegisterVmByConfigFile(string vmxFilePath, string vmName)
        {
            ManagedObjectReference vmFolder = m_svrUtil.getEntityByName("Folder", "vm");
            Dictionary<string, List<ManagedObjectReference>> rpDic = m_svrUtil.getNamedEntitiesByType("ResourcePool", m_host);
            string[] rps = new string[rpDic.Keys.Count];
            rpDic.Keys.CopyTo(rps, 0);

            var vmSrcSpec = new VirtualMachineConfigSpec();
            var vmFileInfo = new VirtualMachineFileInfo
            {
                vmPathName = vmxFilePath
            };

            vmSrcSpec.files = vmFileInfo;
            try
            {
                ManagedObjectReference resourcePool= null;
                string taskRet = "";
                if (rps.Length == 0)
                {
                    ManagedObjectReference registerTask = m_svrUtil.GetSrvConnection().Service.RegisterVM_Task(vmFolder, vmxFilePath, vmName, false, (ManagedObjectReference)null, m_host);
                    taskRet = m_svrUtil.WaitForTask(registerTask, false);
                    if (taskRet.Equals("sucess"))
                        return "";
                    return "Virtual machine registered failed:" + taskRet + ".";
                }
                foreach (string s in rps)
                {
                    for (int i = 0; i < rpDic[s].Count; i++)
                    {
                        resourcePool = rpDic[s][i];
                        ManagedObjectReference registerTask = m_svrUtil.GetSrvConnection().Service.RegisterVM_Task(vmFolder, vmxFilePath, vmName, false, resourcePool, m_host);
                        taskRet = m_svrUtil.WaitForTask(registerTask, false);
                        if (taskRet.Equals("sucess"))
                            return "";
                    }
                }
                // Reached only when every pool failed; taskRet holds the last attempt's result.
                return "Virtual machine registered failed:" + taskRet + ".";
            }
            catch (Exception ex)
            {
                return "Virtual machine registered Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Delegates placement-aware registration to VsphereVmRegistration, wrapping the connection
        /// in an operations adapter and routing its messages to the log. An exception is logged as
        /// a fixed key=value line with the exception type and HResult, then returned as a message
        /// rather than rethrown.
        /// </summary>
        internal string RegisterVmByConfigFile(string vmxFilePath, string vmName, VsphereHostPlacement placement)
        {
            try
            {
                return VsphereVmRegistration.Register(
                    new ServiceUtilVsphereVmRegistrationOperations(m_svrUtil),
                    m_host,
                    vmxFilePath,
                    vmName,
                    placement,
                    message => CLog.WriteLine(message));
            }
            catch (Exception ex)
            {
                string stableDiagnostic = "operation=FastRecovery.RegisterVm, sdkState=exception, faultType=" + ex.GetType().FullName + ", errorCode=" + ex.HResult;
                CLog.WriteLine(stableDiagnostic);
                return "Virtual machine registered Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Finds a VM id by exact name with one property-collector query that returns the name of
        /// each VirtualMachine under the host. Returns the reference value of the first match, an
        /// empty string when the response is null, and null when no name matches, so callers must
        /// handle both.
        /// </summary>
        public string QueryVmIDByName(string vmName)
        {
            var serviceContent = m_svrUtil.GetSrvConnection().ServiceContent;
            var rootFolder = serviceContent.rootFolder;

            var propertyCollectorRef = m_host;
            PropertyFilterSpec propertyFilterSpec = new PropertyFilterSpec();
            // skip = true keeps the host itself out of the results, while the traversal through
            // its vm property with skip = false makes each reached VM report its name.
            propertyFilterSpec.objectSet = new ObjectSpec[] { new ObjectSpec() { obj = m_host, skip = true, selectSet = new SelectionSpec[] { new TraversalSpec() { type = m_host.type, path = "vm", skip = false } } } };
            propertyFilterSpec.propSet = new PropertySpec[] { new PropertySpec() { type = "VirtualMachine", pathSet = new string[] { "name" } } };

            var retrieveOptions = new RetrieveOptions();

            var retrieveProperties = new RetrievePropertiesRequest
            {
                _this = m_svrUtil.GetSrvConnection().ServiceContent.propertyCollector,
                specSet = new PropertyFilterSpec[] { propertyFilterSpec },
            };

            var vimService = m_svrUtil.GetSrvConnection().Service;
            var retrievePropertiesResponse = vimService.RetrieveProperties(retrieveProperties);
            if (retrievePropertiesResponse == null)
                return "";
            var vmObjectContents = retrievePropertiesResponse.returnval.ToArray();
            foreach (var vmObjectContent in vmObjectContents)
            {
                foreach (var prop in vmObjectContent.propSet)
                {
                    var name = prop.val as string;
                    if (name == null)
                    {
                        continue;
                    }
                    // The match applies when the name property equals the given name; the id of
                    // the first such machine is returned.
                    if (prop.name == "name" && name == vmName)
                    {
                        return vmObjectContent.obj.Value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Scans the host's VM list, reading each VM's name separately, and collects the reference
        /// values whose name matches. With isVCenter the scan stops at the first match; otherwise
        /// it continues and the last match wins: for VMs "5" and "9" both named "web" in that
        /// order, true returns "5" and false returns "9". Returns an empty string when nothing
        /// matches; an empty VM list throws, and nothing here catches it.
        /// </summary>
        public string QueryVmIdByName(string vmName, bool isVCenter)
        {
            CVirtualMachine cvm = null;
            int error = 0;
            CLog.WriteLine("Get Specific VM name :" + vmName);
            List<string> vmMorValues = new List<string>();
            ObjectContent[] objcontent = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "vm" });
            ObjectContent OC = objcontent[0];
            if (OC == null || OC.propSet.Length == 0)
            {
                error = 0x10ff;//virtual machine list null
                throw new Exception("Get VirtualMachines Faild!");
            }

            DynamicProperty DP = OC.propSet[0];
            ManagedObjectReference[] machines = (ManagedObjectReference[])DP.val;
            string[] propName = new string[] { "name" };
            foreach (ManagedObjectReference mr in machines)
            {
                objcontent = m_svrUtil.GetObjectProperties(null, mr, propName);
                OC = objcontent[0];

                if (OC == null || OC.propSet == null || OC.propSet.Length == 0)
                {
                    continue;
                }

                DP = OC.propSet[0];

                // The comparison is ordinal and case-sensitive on the name's string form.
                if (DP == null || DP.val == null || DP.val.ToString() != vmName)
                {
                    continue;
                }

                vmMorValues.Add(mr.Value);

                if (isVCenter)
                    break;

            }
            if (vmMorValues.Count == 0)
                return "";

            return vmMorValues[vmMorValues.Count - 1];
        }


        /// <summary>
        /// unregister vm from specific esxi host
        /// do not need to care vm is on or not.
        /// and vm unregistered could also be sucessfully registered.
        /// </summary>
        /// <param name="vm"></param>
        public void UnregisterVM(CVirtualMachine vm)
        {
            try
            {
                m_svrUtil.GetSrvConnection().Service.UnregisterVM(vm.GetSelf());

                //remove from vm local list
                foreach (object vmObj in m_lstVMachine)
                {
                    CVirtualMachine lvm = vmObj as CVirtualMachine;
                    if (vm.GetVmMorValue() == lvm.GetVmMorValue())
                    {
                        // Breaking right after Remove is required: continuing the foreach over a
                        // modified ArrayList would throw on the next step.
                        m_lstVMachine.Remove(vmObj);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                CLog.WriteLine("unreg error:" + e.Message);
            }
        }
        /// <summary>
        /// Same as the CVirtualMachine overload, but matches the cache by the given reference's
        /// value and logs only the message.
        /// </summary>
        internal void UnregisterVM(ManagedObjectReference vmMor)
        {
            try
            {
                m_svrUtil.GetSrvConnection().Service.UnregisterVM(vmMor);

                //remove from vm local list
                foreach (object vmObj in m_lstVMachine)
                {
                    CVirtualMachine lvm = vmObj as CVirtualMachine;
                    if (vmMor.Value == lvm.GetVmMorValue())
                    {
                        m_lstVMachine.Remove(vmObj);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                CLog.WriteLine(e.Message);
            }
        }
        /// <summary>
        /// delete the vm from esxi
        /// </summary>
        /// <param name="vm"></param>
        /// <returns></returns>
        public string DeleteVM(CVirtualMachine vm)
        {
            return DeleteVM(vm.GetMor());

        }
        /// <summary>
        /// Destroys the VM with Destroy_Task and waits; only on success is the cached entry
        /// removed. Returns an empty string, the task's failure text, or the exception message.
        /// </summary>
        public string DeleteVM(ManagedObjectReference vmMor)
        {
            try
            {
                //start delete action
                ManagedObjectReference deleteTask = m_svrUtil.GetSrvConnection().Service.Destroy_Task(vmMor);
                // Wait load for the sub operation
                string strTaskResult = m_svrUtil.WaitForTask(deleteTask, false);

                if (!strTaskResult.Equals("sucess"))
                {
                    return strTaskResult;
                }

                //remove from vm local list
                foreach (object vmObj in m_lstVMachine)
                {
                    CVirtualMachine lvm = vmObj as CVirtualMachine;
                    if (vmMor.Value == lvm.GetVmMorValue())
                    {
                        m_lstVMachine.Remove(vmObj);
                        break;
                    }
                }
                return "";
            }
            catch (Exception e)
            {
                CLog.WriteLine("delete vm error:" + e.Message);
                return e.Message;
            }
        }

        /// <summary>
        /// Reads the host's config property and returns its storage device section; nothing is
        /// caught, so connection or cast failures reach the caller.
        /// </summary>
        public HostStorageDeviceInfo ListStorageDevices()
        {
            VimPortType service = m_svrUtil.GetSrvConnection()._service;
            ObjectContent[] objectContent = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "config" });
            ObjectContent OC = objectContent[0];
            DynamicProperty DP = OC.propSet[0];
            HostConfigInfo hostCon = (HostConfigInfo)DP.val;
            HostStorageDeviceInfo deviceInfo = hostCon.storageDevice;
            return deviceInfo;
        }
        /// <summary>
        /// query disk datastore name
        /// </summary>
        /// <param name="disk"></param>
        public void FindDiskDatastore(CvDisk disk)
        {
            string dsName = disk.m_strStoragePath.Substring(1, disk.m_strStoragePath.IndexOf("]") - 1);
            foreach (object dsObj in m_lstDatastores)
            {
                CvDatastore cds = dsObj as CvDatastore;
                if (cds.m_strDevName == dsName)
                {
                    disk.m_dataStore = cds;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the first cached datastore whose storage path equals the argument ignoring case,
        /// or whose name equals it exactly; returns null when none does.
        /// </summary>
        public CvDatastore FindDiskDatastore(string datastoreName)
        {
            foreach (object dsObj in m_lstDatastores)
            {
                CvDatastore cds = dsObj as CvDatastore;
                if (cds.m_strStoragePath.ToLower() == datastoreName.ToLower() ||
                    cds.m_strDevName == datastoreName)
                {
                    return cds;
                }
            }
            return null;
        }

        /// <summary>
        /// move file to another target on same datastore or across many datastore
        /// </summary>
        /// <param name="srcPath">source file full path with square bracket specified datastore</param>
        /// <param name="destPath">destination file path</param>
        /// <returns></returns>
        public string MoveDatastoreFile(string srcPath, string destPath)
        {

            VimPortType service = m_svrUtil.GetSrvConnection()._service;

            var sourceDatastore = ResolveDatastoreFromPath(srcPath);
            var targetDatastore = ResolveDatastoreFromPath(destPath);
            var sourcePlacement = VsphereDsPlacementResolver.ResolveDatastore(
                m_svrUtil,
                sourceDatastore);
            var targetPlacement = VsphereDsPlacementResolver.ResolveDatastore(
                m_svrUtil,
                targetDatastore);

            ManagedObjectReference fileManager = m_svrUtil.GetSrvConnection().ServiceContent.fileManager;
            ManagedObjectReference moveTask = service.MoveDatastoreFile_Task(
                fileManager,
                srcPath,
                sourcePlacement.SdkDatacenterMor,
                destPath,
                targetPlacement.SdkDatacenterMor,
                true);

            string strTaskResult = m_svrUtil.WaitForTask(moveTask, false);
            if (strTaskResult.Equals("sucess"))
            {
                return "";
            }
            else
            {
                return strTaskResult;
            }
        }

        /// <summary>
        /// Builds the HTTP URL for a datastore-relative file from the connection's address and port
        /// and the resolved placement.
        /// </summary>
        private string GetServiceUrl(string dataStoreName, string serverFileName)
        {
            var placement = ResolveDatastorePlacementForHttp(dataStoreName);
            return VsphereDatastoreUrl.Build(
                m_svrUtil.GetIpAddr(),
                m_svrUtil.GetPort(),
                placement,
                serverFileName);
        }

        /// <summary>
        /// Drops one trailing slash and a leading bracket prefix naming this datastore, ignoring
        /// case, then appends the file name: ("ds1", "[DS1] folder/", "a.vmx") gives "
        /// folder/a.vmx", keeping the space after the bracket.
        /// </summary>
        private string GetServiceUrl(string dataStoreName, string directoryName, string fn)
        {

            if (directoryName.EndsWith("/"))
                directoryName = directoryName.Substring(0, directoryName.Length - 1);

            if (directoryName.ToLower().StartsWith("[" + dataStoreName.ToLower() + "]"))
                directoryName = directoryName.Substring(directoryName.IndexOf("]") + 1);

            return GetServiceUrl(dataStoreName, directoryName + "/" + fn);

        }

        public string UploadFile(string localFileName, string datastoreFileName)
        {
            return UploadFile(localFileName, datastoreFileName, (Action<DatastoreHttpAttempt>)null);
        }

        /// <summary>
        /// Takes the datastore name from the bracket prefix before the inner overload checks the
        /// format, so a path without "]" throws here instead of returning the format message; an
        /// unknown datastore also throws from the placement lookup.
        /// </summary>
        public string UploadFile(string localFileName, string datastoreFileName, Action<DatastoreHttpAttempt> requestCompleted)
        {
            string dataStoreName = datastoreFileName.Substring(1, datastoreFileName.IndexOf("]") - 1);
            var placement = ResolveDatastorePlacementForHttp(dataStoreName);
            return UploadFile(localFileName, datastoreFileName, placement, requestCompleted);
        }

        internal string UploadFile(string localFileName, string datastoreFileName, VsphereDsPlacement placement)
        {
            return UploadFile(localFileName, datastoreFileName, placement, null);
        }

        /// <summary>
        /// Requires "[name]" at the start and uploads to the trimmed text after the bracket, e.g.
        /// "[ds1] vm/a.vmx" becomes "vm/a.vmx". The given placement is used as is, without checking
        /// it against the name.
        /// </summary>
        internal string UploadFile(string localFileName, string datastoreFileName, VsphereDsPlacement placement, Action<DatastoreHttpAttempt> requestCompleted)
        {
            if (!datastoreFileName.StartsWith("[") || datastoreFileName.IndexOf("]") <= 0)
            {
                return "[CvEsxi:Upload] server file format is invalid.";
            }
            string path = datastoreFileName.Substring(datastoreFileName.IndexOf("]") + 1).Trim();
            return UploadFileByPlacement(localFileName, path, placement, requestCompleted);
        }

        /// <summary>
        /// With no server file name, uses the last segment of the local path, split on backslashes,
        /// or on slashes when there are none: "C:\tmp\a.iso" and "/tmp/a.iso" both give "a.iso".
        /// Trailing slashes are trimmed from directoryName before joining with "/"; unlike
        /// GetServiceUrl, a bracket prefix in directoryName is not removed.
        /// </summary>
        public string UploadFile(string localFileName, string directoryName, string dataStoreName, string serverFileName = null)
        {
            VimPortType service = m_svrUtil.GetSrvConnection()._service;
            if (string.IsNullOrEmpty(serverFileName))
            {
                string[] fn = localFileName.Split(new char[] { '\\' });
                if (fn.Length == 1)
                    fn = localFileName.Split(new char[] { '/' });
                serverFileName = fn[fn.Length - 1];
            }
            var placement = ResolveDatastorePlacementForHttp(dataStoreName);
            string canonicalDirectory = directoryName.TrimEnd(new[] { '/', '\\' });
            string path = canonicalDirectory + "/" + serverFileName;
            return UploadFileByPlacement(localFileName, path, placement, null);
        }

        /// <summary>
        /// Builds the HTTP URL and hands DatastoreHttpTransferDiagnostics two upload routes: a
        /// WebClient PUT with network credentials, and UploadFileEx as the alternative. A log sink
        /// is passed only when no requestCompleted callback is given, and each call gets a new
        /// attempt counter.
        /// </summary>
        private string UploadFileByPlacement(
            string localFileName,
            string datastoreRelativePath,
            VsphereDsPlacement placement,
            Action<DatastoreHttpAttempt> requestCompleted)
        {
            string httpUrl = VsphereDatastoreUrl.Build(
                m_svrUtil.GetIpAddr(),
                m_svrUtil.GetPort(),
                placement,
                datastoreRelativePath);
            WebClient client = new WebClient();
            NetworkCredential netwCre = new NetworkCredential();
            netwCre.UserName = m_svrUtil.GetUserName();
            netwCre.Password = m_svrUtil.GetPassword();
            client.Credentials = netwCre;

            return DatastoreHttpTransferDiagnostics.UploadWithFallback(
                httpUrl,
                () =>
                {
                    // Sends the file as the body of a PUT; reaching the return means the primary
                    // route finished without an exception.
                    client.UploadFile(httpUrl, "PUT", localFileName);
                    return string.Empty;
                },
                () => UploadFileEx(
                    httpUrl,
                    localFileName,
                    m_svrUtil.GetUserName(),
                    m_svrUtil.GetPassword()),
                requestCompleted == null ? (Action<string>)(message => CLog.WriteLine(message)) : null,
                requestCompleted,
                new DatastoreHttpAttemptCounter(),
                4242);
        }

        /// <summary>
        /// Uploads with HttpClient and sends a Basic authorization header built from the
        /// credentials in addition to the handler credentials, so the first request already carries
        /// them. The whole file is read into memory first, and the call blocks on the result. A 2xx
        /// status returns an empty string, any other status returns the status code text, and
        /// transport errors propagate.
        /// </summary>
        public string UploadFileEx(string url, string filePath, string username, string password)
        {
            var handler = new HttpClientHandler()
            {
                Credentials = new NetworkCredential(username, password)
            };
            using (var client = new HttpClient(handler))
            {
                // Create the Authorization: Basic header from your username/password
                client.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue(
                        "Basic",
                        Convert.ToBase64String(Encoding.ASCII.GetBytes(username + ":" + password)));

                byte[] fileBytes = File.ReadAllBytes(filePath);

                var content = new ByteArrayContent(fileBytes);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                var response = client.PutAsync(url, content).Result;
                if (response.IsSuccessStatusCode) {
                    return "";
                }
                else
                {
                    return $"Failed to upload file. Status code: {response.StatusCode}";
                }
            }
        }

        /// <summary>
        /// A disk file downloading function This download function is suitable for 
        /// 1 virtual machine config file
        /// 2 ISO file
        /// 3 Floppy file
        /// but not suitable for virtual disk file.
        /// </summary>
        /// <param name="localFileName">local file's path include its file name</param>
        /// <param name="serverFileName">datastore file's path with square bracket specified datastore</param>
        /// <returns></returns>
        public string DownloadFile(string localFileName, string serverFileName)
        {
            return DownloadFile(localFileName, serverFileName, (Action<DatastoreHttpAttempt>)null);
        }

        /// <summary>
        /// Requires the "[name] path" form, e.g. "[ds1] vm/vm.vmx" splits into datastore "ds1" and
        /// relative path "vm/vm.vmx"; an unknown or ambiguous datastore throws from the placement
        /// lookup.
        /// </summary>
        public string DownloadFile(string localFileName, string serverFileName, Action<DatastoreHttpAttempt> requestCompleted)
        {
            string dataStoreName = "";
            if (!serverFileName.StartsWith("[") || serverFileName.IndexOf("]") <= 0)
                return "[CvEsxi:Download] server file format is invalid.";

            dataStoreName = serverFileName.Substring(1, serverFileName.IndexOf("]") - 1);
            serverFileName = serverFileName.Substring(serverFileName.IndexOf("]") + 1).Trim();
            return DownloadFile(localFileName, serverFileName, ResolveDatastorePlacementForHttp(dataStoreName), requestCompleted);

        }
        /// <summary>
        /// serverFileName here is already relative to the named datastore, without a bracket
        /// prefix.
        /// </summary>
        public string DownloadFile(string localFileName, string datastoreName, string serverFileName)
        {
            var placement = ResolveDatastorePlacementForHttp(datastoreName);
            return DownloadFile(localFileName, serverFileName, placement);
        }

        internal string DownloadFile(string localFileName, string datastoreFileName, VsphereDsPlacement placement)
        {
            return DownloadFile(localFileName, datastoreFileName, placement, null);
        }

        /// <summary>
        /// Makes one GET attempt with no retry, timed with a stopwatch. The optional callback
        /// receives a success or warning record with the elapsed milliseconds, and failures return
        /// a formatted message with the URL instead of throwing.
        /// </summary>
        internal string DownloadFile(string localFileName, string datastoreFileName, VsphereDsPlacement placement, Action<DatastoreHttpAttempt> requestCompleted)
        {
            string httpUrl = VsphereDatastoreUrl.Build(
                m_svrUtil.GetIpAddr(),
                m_svrUtil.GetPort(),
                placement,
                datastoreFileName);
            WebClient client = new WebClient();
            NetworkCredential netwCre = new NetworkCredential();
            netwCre.UserName = m_svrUtil.GetUserName();
            netwCre.Password = m_svrUtil.GetPassword();
            client.Credentials = netwCre;

            int attempt = 1;
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                client.DownloadFile(httpUrl, localFileName);
                stopwatch.Stop();
                if (requestCompleted != null)
                {
                    requestCompleted(new DatastoreHttpAttempt(
                        "GET",
                        httpUrl,
                        attempt,
                        "success",
                        0,
                        null,
                        stopwatch.ElapsedMilliseconds,
                        null));
                }
                return "";
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                if (requestCompleted != null)
                {
                    requestCompleted(new DatastoreHttpAttempt(
                        "GET",
                        httpUrl,
                        attempt,
                        "warning",
                        4242,
                        DatastoreHttpAttempt.ReadHttpStatus(ex),
                        stopwatch.ElapsedMilliseconds,
                        ex.Message));
                }
                return DatastoreHttpTransferDiagnostics.FormatFailure("[CvEsxi:Download] ", ex.Message, httpUrl);
            }
        }

        /// <summary>
        /// Requires the cached list and exactly one entry whose name matches ignoring case. Zero or
        /// several matches, e.g. cached "DS1" and "ds1" for a query of "ds1", throw
        /// InvalidOperationException, which the public upload and download methods do not catch.
        /// </summary>
        private VsphereDsPlacement ResolveDatastorePlacementForHttp(string datastoreName)
        {
            if (m_lstDatastores == null)
            {
                throw new InvalidOperationException("Target datastore inventory is unavailable.");
            }

            var matches = m_lstDatastores
                .Cast<CvDatastore>()
                .Where(datastore => datastore != null
                    && string.Equals(datastore.m_strDevName, datastoreName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (matches.Count != 1)
            {
                throw new InvalidOperationException("Target datastore is unavailable or ambiguous: " + datastoreName);
            }

            return VsphereDsPlacementResolver.ResolveDatastore(m_svrUtil, matches[0]);
        }

        /// <summary>
        /// Normalises both paths to "[name] relative" using the given datastores' own names: a
        /// leading bracket that names the datastore, ignoring case, is stripped and double slashes
        /// are collapsed, so "[DS1] a//b.vmdk" on ds1 becomes "[ds1] a/b.vmdk". A bracket naming
        /// another datastore is kept inside the relative path.
        /// </summary>
        public string CopyFileBetweenDatastore(CvDatastore srcDs, string srcFile, CvDatastore destDs, string destFile)
        {
            VimPortType service = m_svrUtil.GetSrvConnection()._service;

            if (srcFile.ToLower().StartsWith("[" + srcDs.m_strDevName.ToLower() + "]"))
                srcFile = srcFile.Substring(srcFile.IndexOf("]") + 1).Trim();
            // Replace collapses pairs only, so "a///b" becomes "a//b".
            srcFile = srcFile.Replace("//", "/");
            if (destFile.ToLower().StartsWith("[" + destDs.m_strDevName.ToLower() + "]"))
                destFile = destFile.Substring(destFile.IndexOf("]") + 1).Trim();
            destFile = destFile.Replace("//", "/");

            string wholeSrcName = "[" + srcDs.m_strDevName + "] " + srcFile;
            string wholeDestName = "[" + destDs.m_strDevName + "] " + destFile;

            return CopyFileBetweenDatastore(
                wholeSrcName,
                VsphereDsPlacementResolver.ResolveDatastore(m_svrUtil, srcDs),
                wholeDestName,
                VsphereDsPlacementResolver.ResolveDatastore(m_svrUtil, destDs));
        }

        /// <summary>
        /// Both paths must carry a bracket prefix that resolves in the cached datastore list;
        /// resolution failures throw.
        /// </summary>
        public string CopyFileBetweenDatastore(string srcFile, string destFile)
        {
            var sourceDatastore = ResolveDatastoreFromPath(srcFile);
            var targetDatastore = ResolveDatastoreFromPath(destFile);
            return CopyFileBetweenDatastore(
                srcFile,
                VsphereDsPlacementResolver.ResolveDatastore(m_svrUtil, sourceDatastore),
                destFile,
                VsphereDsPlacementResolver.ResolveDatastore(m_svrUtil, targetDatastore));
        }

        /// <summary>
        /// Copies with the force flag set and waits for the task; returns an empty string on
        /// success or the task's text.
        /// </summary>
        private string CopyFileBetweenDatastore(
            string srcFile,
            VsphereDsPlacement sourcePlacement,
            string destFile,
            VsphereDsPlacement targetPlacement)
        {
            VimPortType service = m_svrUtil.GetSrvConnection()._service;
            ManagedObjectReference fileManager = m_svrUtil.GetSrvConnection().ServiceContent.fileManager;
            srcFile = srcFile.Replace("//", "/");
            destFile = destFile.Replace("//", "/");
            ManagedObjectReference copyTask = service.CopyDatastoreFile_Task(
                fileManager,
                srcFile,
                sourcePlacement.SdkDatacenterMor,
                destFile,
                targetPlacement.SdkDatacenterMor,
                true);

            // Wait for the task to complete
            string strTaskResult = m_svrUtil.WaitForTask(copyTask, false);
            if (strTaskResult == "sucess")
                return "";
            else
                return strTaskResult;
        }

        /// <summary>
        /// event argument for disk copy task
        /// </summary>
        public event EventHandler<TaskProcessEventArgs> TaskProgess = null;
        /// <summary>
        /// wait and show copy progress until task finished
        /// </summary>
        /// <param name="taskRef"></param>
        /// <param name="operCancel"></param>
        public string ShowProcessByTask(ManagedObjectReference taskRef, OperCancel operCancel, int percent = 100, CVirtualMachine vm = null)
        {
            // Create a filter spec
            VimPortType service = m_svrUtil.GetSrvConnection()._service;
            ObjectSpec oSpec = new ObjectSpec();
            oSpec.obj = taskRef;
            oSpec.skip = false;
            List<PropertySpec> pSpecs = new List<PropertySpec>();
            PropertySpec pSpec = new PropertySpec();
            pSpec.all = false;
            pSpec.type = "Task";
            pSpec.pathSet = new string[] { "info" };
            pSpecs.Add(pSpec);
            PropertyFilterSpec spec = new PropertyFilterSpec();
            spec.objectSet = new ObjectSpec[] { oSpec };
            spec.propSet = pSpecs.ToArray();
            // 默认轮询一次10分钟
            WaitOptions wOption = new WaitOptions();
            // Each WaitForUpdatesEx call waits at most 600 seconds for a change.
            wOption.maxWaitSeconds = 600;
            // Create a filter

            ManagedObjectReference propCollectorRef = m_svrUtil.GetSrvConnection().ServiceContent.propertyCollector;
            ManagedObjectReference filterSpecRef = service.CreateFilter(propCollectorRef, spec, true);

            string version = "";
            string taskResult = "";
            int cnt = 0;
            int cnt2 = 0, rightPerNoticed = 0;
            try
            {
                while (true)
                {
                    // Cancellation is checked only at the top of the loop, so it takes effect
                    // after the current wait or sleep returns; it then cancels both the task and
                    // the pending wait.
                    if (operCancel != null && operCancel.TaskStatus == CTaskStatus.Canceling)
                    {
                        try
                        {
                            service.CancelTask(taskRef);
                            service.CancelWaitForUpdates(propCollectorRef);

                            taskResult = "task is cancelled";
                        }
                        catch (Exception ex)
                        {
                            taskResult = "cancel copy disk operation failed:" + ex.Message;
                        }

                        break;
                    }

                    // Wait for a change in the value
                    UpdateSet updateSet = service.WaitForUpdatesEx(propCollectorRef, version, wOption);

                    // Only the first change of the first object is read; a value that is not a
                    // TaskInfo is parsed as an integer progress and reported only when positive.
                    TaskInfo ti = updateSet.filterSet[0].objectSet[0].changeSet[0].val as TaskInfo;
                    if (ti == null || ti.state == TaskInfoState.running)
                    {
                        if (ti == null)
                        {
                            int value = 0;
                            int.TryParse(updateSet.filterSet[0].objectSet[0].changeSet[0].val.ToString(), out value);
                            // rightPerNoticed and cnt2 limit the "task begin running" log to one
                            // line per call for each kind of update.
                            if (value > 0 && rightPerNoticed == 0)
                            {
                                CLog.WriteLine("task begin running. taskID:" + taskRef.Value + ",percent:" + value);
                                rightPerNoticed++;
                            }

                            if (value > 0)
                                TaskProgess?.Invoke(this, new TaskProcessEventArgs(propCollectorRef, value, vm, percent));
                        }
                        else
                        {
                            if (cnt2 == 0)
                            {
                                cnt2++;
                                CLog.WriteLine("task begin running.taskID:" + taskRef.Value);
                            }
                            TaskProgess?.Invoke(this, new TaskProcessEventArgs(propCollectorRef, ti.progress, vm, percent));
                        }

                        // version is advanced only here, so later waits ask for changes after the
                        // last running update; a 5-second pause follows each progress report.
                        version = updateSet.version;
                        System.Threading.Thread.Sleep(5000);
                    }
                    else
                    {
                        if (ti.state == TaskInfoState.error)
                        {
                            taskResult = ti.error.localizedMessage;
                            break;
                        }
                        else if (ti.state == TaskInfoState.success)
                        {
                            TaskProgess?.Invoke(this, new TaskProcessEventArgs(propCollectorRef, 100, vm, percent));
                            break;
                        }
                        else if (ti.state == TaskInfoState.queued)
                        {
                            // Each queued observation sleeps 2 s, so reaching the 50-observation
                            // limit takes at least 100 s before "queue timeout".
                            System.Threading.Thread.Sleep(2000);
                            cnt++;
                            if (cnt == 1)
                                CLog.WriteLine("task queue.waiting perform,taskID:" + taskRef.Value);
                            if (cnt >= 50)
                            {
                                taskResult = "queue timeout";
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from the server wait, ends polling with this
                // message.
                taskResult = "copy disk occured unknown error:" + e.Message;
            }
            finally
            {
                try
                {
                    service.DestroyPropertyFilter(filterSpecRef);
                }
                catch (Exception ex)
                {
                    CLog.WriteLine("destroy property filter failed:" + ex.Message);
                }
            }

            return taskResult;
        }

        /// <summary>
        /// Starts a thin-provisioned virtual disk copy between two bracketed paths and returns the
        /// task reference without waiting, so progress and outcome come from polling it, e.g. with
        /// ShowProcessByTask. The diskType argument supplies the adapter type, defaulting to
        /// "busLogic" when empty; both paths must resolve in the cached datastore list.
        /// </summary>
        public ManagedObjectReference CopyDiskBetweenDatastore(string srcDiskFile, string destDiskFile, string diskType)
        {
            /*
            Inputs:
            srcfile = [DAS_Store3] testvm/testvm.vmdk
            srcDatacenter = ha-datacenter
            destFile = [DAS_Store2] testvm/testvm_test3.vmdk
            destDatacenter = ha-datacenter
             */

            VimPortType service = m_svrUtil.GetSrvConnection()._service;
            var sourceDatastore = ResolveDatastoreFromPath(srcDiskFile);
            var targetDatastore = ResolveDatastoreFromPath(destDiskFile);
            var sourcePlacement = VsphereDsPlacementResolver.ResolveDatastore(
                m_svrUtil,
                sourceDatastore);
            var targetPlacement = VsphereDsPlacementResolver.ResolveDatastore(
                m_svrUtil,
                targetDatastore);

            ManagedObjectReference VirtualDiskManagerRef = m_svrUtil.GetSrvConnection().ServiceContent.virtualDiskManager;
            srcDiskFile = srcDiskFile.Replace("//", "/");
            destDiskFile = destDiskFile.Replace("//", "/");
            VirtualDiskSpec vDiskSpec = new VirtualDiskSpec()
            {
                diskType = "thin",
                adapterType = string.IsNullOrEmpty(diskType) ? "busLogic" : diskType
            };

            ManagedObjectReference copyDiskTask = null;

            copyDiskTask = service.CopyVirtualDisk_Task(
                VirtualDiskManagerRef,
                srcDiskFile,
                sourcePlacement.SdkDatacenterMor,
                destDiskFile,
                targetPlacement.SdkDatacenterMor,
                vDiskSpec,
                true);

            return copyDiskTask;
        }

        /// <summary>
        /// Queries the host's datastores afresh instead of using the cache, fully updating each one
        /// until a name matches exactly, and returns that datastore's storage path. Failures come
        /// back as strings beginning "Error:", so callers must test that prefix; an update failure
        /// on any datastore before the match aborts the search.
        /// </summary>
        internal string GetDatastorePath(string dsName)
        {
            ObjectContent[] objcontent = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "datastore" });
            ObjectContent OC = objcontent[0];
            if (OC == null || OC.propSet == null || OC.propSet.Length == 0)
            {
                return "Error:Get Datastore Faild!";
            }
            DynamicProperty DP = OC.propSet[0];
            ManagedObjectReference[] datastores = (ManagedObjectReference[])DP.val;

            foreach (ManagedObjectReference mr in datastores)
            {
                CvDatastore tmp = new CvDatastore(mr, m_svrUtil);
                if (tmp.Update(true) != 0)
                {
                    return "Error:" + tmp.GetErrorInfo().m_strErrorInfo;
                }
                if (tmp.m_strDevName == dsName)
                    return tmp.m_strStoragePath;
            }
            return "Error:datastore:" + dsName + " not found.";
        }

        /// <summary>
        /// Returns false when listing reports any error, even if some datastores were read;
        /// otherwise checks for an exact, case-sensitive name match.
        /// </summary>
        internal bool ExistDatastore(string nfsStoreName)
        {
            var dsResult = ListDatastore();
            if(!string.IsNullOrEmpty(dsResult.Item1))
                return false;
            return dsResult.Item2.Exists(ds => ds.m_strDevName == nfsStoreName);

        }

        /// <summary>
        /// Builds a new list without touching the cached one, adding each datastore whatever its
        /// Update call returns. The first item is an empty string on success or the error text; on
        /// an exception the datastores read so far are still returned.
        /// </summary>
        public Tuple<string, List<CvDatastore>> ListDatastore(bool retrieveDeviceInfo = false)
        {
            List<CvDatastore> datastores = new List<CvDatastore>();
            try
            {
                if (m_host == null) return new Tuple<string, List<CvDatastore>>("host object is null", datastores);

                ObjectContent[] objcontent = m_svrUtil.GetObjectProperties(null, m_host, new String[] { "datastore" });

                ObjectContent OC = objcontent[0];
                DynamicProperty DP = OC.propSet[0];
                ManagedObjectReference[] dss = (ManagedObjectReference[])DP.val;

                foreach (ManagedObjectReference mr in dss)
                {
                    CvDatastore tmp = new CvDatastore(mr, m_svrUtil);
                    tmp.Update(retrieveDeviceInfo);
                    datastores.Add(tmp);
                }
            }
            catch (Exception e)
            {
                return new Tuple<string, List<CvDatastore>>(e.Message, datastores);
            }
            return new Tuple<string, List<CvDatastore>>("", datastores);
        }

        /// <summary>
        /// Creates a VM wrapper with null reference, connection and host, making no server call.
        /// </summary>
        public CVirtualMachine GetNullVm()
        {
            return new CVirtualMachine(null, null, null);
        }

        /// <summary>
        /// Opens a task collector on the root folder for running tasks, reads up to 100 of them,
        /// and writes each one whose description id names the VM destroy operation to the console.
        /// Exceptions are caught and discarded.
        /// </summary>
        public void RemoveDeleteVmTask(string vmid,string vmName)
        {
            VimPortType service = m_svrUtil.GetSrvConnection()._service;

            // 获取TaskManager对象的引用
            ManagedObjectReference taskManager = m_svrUtil.GetSrvConnection().ServiceContent.taskManager;

            try
            {
                // 创建任务收集器
                TaskFilterSpec filterSpec = new TaskFilterSpec();

                // 设置过滤条件
                TaskFilterSpecByEntity taskFilterSpecByEntity = new TaskFilterSpecByEntity();
                taskFilterSpecByEntity.entity = m_svrUtil.GetSrvConnection().ServiceContent.rootFolder;
              
                filterSpec.entity = taskFilterSpecByEntity;
                filterSpec.state = new TaskInfoState[] { TaskInfoState.running };
                ManagedObjectReference taskCollector = service.CreateCollectorForTasks(taskManager, filterSpec);

                ReadNextTasksRequest req = new ReadNextTasksRequest()
                {
                    maxCount = 100,
                    _this = taskCollector
                };

                // 读取任务列表
                ReadNextTasksResponse response = service.ReadNextTasks(req);
              
                foreach (TaskInfo taskInfo in response.returnval)
                {
                    if (taskInfo.descriptionId.Contains("vim.VirtualMachine.destroy"))
                    {
                        Console.WriteLine(String.Format("Deleted VM Task Found: {0}, Completed: {1}", taskInfo.descriptionId, taskInfo.completeTime));
                    }
                }
            }
            catch (Exception ex)
            {
                String a = ex.Message;
            }
        }
        /// <summary>
        /// delete file or folder on specific datastore
        /// </summary>
        /// <param name="datastorePath">full path include datastore name and folder path</param>
        /// <returns></returns>
        public string DeleteFileOrFolder(string datastorePath)
        {
            VimPortType service = m_svrUtil.GetSrvConnection()._service;
            var targetDatastore = ResolveDatastoreFromPath(datastorePath);
            var targetPlacement = VsphereDsPlacementResolver.ResolveDatastore(
                m_svrUtil,
                targetDatastore);
            ManagedObjectReference fileManager = m_svrUtil.GetSrvConnection().ServiceContent.fileManager;
            try
            {
                service.DeleteDatastoreFile_Task(
                    fileManager,
                    datastorePath,
                    targetPlacement.SdkDatacenterMor);
                return "";
            }
            catch (Exception e)
            {
                CLog.WriteLine("delete file or folder failed:" + e.Message);
                return e.Message;
            }
        }

        /// <summary>
        /// Looks up the host's storage system and asks it to rescan VMFS volumes; failures are only
        /// logged.
        /// </summary>
        internal void RefreshVMFS()
        {
            try
            {

                ObjectContent[] objectContents = RetrieveProperties(m_host, new String[] { "configManager.storageSystem" });
                ManagedObjectReference hostStorageManager = (ManagedObjectReference)objectContents[0].propSet[0].val;

                m_svrUtil.GetSrvConnection().Service.RescanVmfs(hostStorageManager);
            }
            catch (Exception e)
            {
                CLog.WriteLine("refreshVmfs:" + e.Message);
            }
        }

        /// <summary>
        /// Resolves a bracketed path against the cached datastores through
        /// VsphereDsPlacementResolver. The cache must be filled, e.g. by UpdateDatastore, and a
        /// null cache throws InvalidOperationException.
        /// </summary>
        private CvDatastore ResolveDatastoreFromPath(string datastorePath)
        {
            if (m_lstDatastores == null)
            {
                throw new InvalidOperationException("Datastore inventory is unavailable.");
            }
            return VsphereDsPlacementResolver.ResolveDatastorePath(
                m_lstDatastores.Cast<CvDatastore>(),
                datastorePath);
        }
    }
}
