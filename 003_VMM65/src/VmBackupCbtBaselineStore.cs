using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vim25Api;
namespace VMM65 { internal sealed class VmBackupCbtBaselineStore { internal const string FileName="snapshot_config.json";
 internal static bool IsUsableChangeId(string value)=>!string.IsNullOrWhiteSpace(value)&&value.Trim()!="*";
 internal void Save(string directory,VmSnapshotConfigDocument document){string target=Path.Combine(directory,FileName);string temp=target+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(temp,JsonConvert.SerializeObject(document,Formatting.Indented),new UTF8Encoding(false));if(File.Exists(target))File.Replace(temp,target,null);else File.Move(temp,target);}finally{if(File.Exists(temp))File.Delete(temp);}}
 internal void AttachToManifest(string directory,JObject manifest){if(ReadJsonOnly(directory)==null)throw new InvalidDataException("Snapshot configuration is missing or invalid.");manifest["snapshotConfig"]=FileName;}
 internal VmSnapshotConfigDocument ReadJsonOnly(string directory){try{return ReadJsonCore(directory);}catch(FileNotFoundException){return null;}catch(DirectoryNotFoundException){return null;}}
 internal VmSnapshotConfigDocument Read(string directory){try{return ReadJsonCore(directory);}catch(FileNotFoundException){return ReadLegacy(directory);}catch(DirectoryNotFoundException){return null;}}
 static VmSnapshotConfigDocument ReadJsonCore(string directory){string text=File.ReadAllText(Path.Combine(directory,FileName),Encoding.UTF8);try{var document=JsonConvert.DeserializeObject<VmSnapshotConfigDocument>(text);if(document==null||!VmSnapshotConfigDocument.IsSupportedSchema(document.SchemaVersion)||document.Disks==null||document.Controllers==null)return null;return document;}catch(JsonException){return null;}}
 static VmSnapshotConfigDocument ReadLegacy(string directory){try{using(var file=File.OpenRead(Path.Combine(directory,"config.aci"))){var info=new BinaryFormatter().Deserialize(file) as VirtualMachineConfigInfo;if(info==null)return null;var normal=new VmSnapshotConfigNormalizer().Normalize(info,string.Empty,string.Empty,DateTime.UtcNow);return normal.Success?normal.Document:null;}}catch(FileNotFoundException){return null;}catch(DirectoryNotFoundException){return null;}catch(System.Runtime.Serialization.SerializationException){return null;}}
 internal static void ApplyPreparation(VmSnapshotConfigDocument document,bool cbtReady){foreach(var disk in document.Disks)disk.CbtBaselineValid=cbtReady&&document.CbtState==EsxiCbtState.Enabled.ToString()&&disk.BackupEligible&&IsUsableChangeId(disk.ChangeId);document.CbtBaselineValid=cbtReady&&document.CbtState==EsxiCbtState.Enabled.ToString()&&document.Disks.Any(d=>d.BackupEligible)&&document.Disks.Where(d=>d.BackupEligible).All(d=>d.CbtBaselineValid);}
 internal static VirtualMachineConfigInfo CompatibilityCopy(VirtualMachineConfigInfo source,bool baselineValid){if(baselineValid)return source;VirtualMachineConfigInfo copy;using(var memory=new MemoryStream()){var formatter=new BinaryFormatter();formatter.Serialize(memory,source);memory.Position=0;copy=(VirtualMachineConfigInfo)formatter.Deserialize(memory);}foreach(var disk in (copy.hardware.device??new VirtualDevice[0]).OfType<VirtualDisk>()){var flat=disk.backing as VirtualDiskFlatVer2BackingInfo;var sparse=disk.backing as VirtualDiskSparseVer2BackingInfo;var mapping=disk.backing as VirtualDiskRawDiskMappingVer1BackingInfo;if(flat!=null)flat.changeId=null;if(sparse!=null)sparse.changeId=null;if(mapping!=null)mapping.changeId=null;}return copy;}
}}
