/*
 * Carries one restore job's settings (backup source, target vCenter and host, VM layout, power and
 * format options) as an Apache Thrift struct, so it can be sent between processes through a
 * TProtocol. Read walks the incoming field stream by numeric field ID, skips unknown or mistyped
 * fields, and rejects the message if any of the 24 required fields (IDs 1 to 24) never arrived.
 * Write emits those 24 fields in ID order and throws before any required reference-type property
 * that is null. Field 25, the network adapter, is optional: the only state shared across methods
 * is the __isset flag that its property setter raises, and both Write and ToString consult that
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Thrift;
using Thrift.Collections;
using Thrift.Protocol;
using Thrift.Transport;

namespace RPC.VM
{
  /// <summary>
  /// A mutable carrier with no validation on assignment: every property can be set to anything, and
  /// the rules are enforced only when Read or Write runs.
  /// </summary>
  [Serializable]
  public class VMFastRestoreMachineExecItem : TBase
  {
    /// <summary>
    /// Backing field for the optional field 25; unlike the auto-properties it needs a real field
    /// because its setter must also raise the __isset flag.
    /// </summary>
    private VMNetworkAdapter _vTargetNetAdapter;

    /// <summary>
    /// Holds presence flags for optional fields only, so it has a single member; required fields
    /// are tracked by locals inside Read instead.
    /// </summary>
    [Serializable]
    public struct Isset {
      /// <summary>
      /// Becomes true the first time VTargetNetAdapter is assigned, even when the assigned value is
      /// null, and nothing in this class sets it back to false.
      /// </summary>
      public bool vTargetNetAdapter;
    }

    /// <summary>
    /// TASK id
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Sent as field 2, an i32; like every required value type here it has no null state, so Write
    /// always sends it, and a never-assigned instance sends 0.
    /// </summary>
    public int IBackuptime { get; set; }

    public int IBackupMode { get; set; }

    /// <summary>
    /// Field 4, a nested struct; Write throws TProtocolException if it is null, and Read always
    /// builds a new instance rather than filling an existing one.
    /// </summary>
    public RPC.TASK.TaskStorage BackupStorage { get; set; }

    /// <summary>
    /// Field 5, handled exactly like field 4: required, nested, and replaced wholesale on Read.
    /// </summary>
    public RPC.TASK.TaskOption BackupOptions { get; set; }

    /// <summary>
    /// Field 6; for every required string in this class, Write rejects null but accepts an empty
    /// string.
    /// </summary>
    public string StrBackupFolder { get; set; }

    /// <summary>
    /// Field 7, a list of nested structs; an empty list satisfies the requirement and is written
    /// with a count of 0, while null makes Write throw.
    /// </summary>
    public List<RPC.TASK.BackupPointItem> PointList { get; set; }

    public string StrMountPath { get; set; }

    /// <summary>
    /// Fields 8 and 9 (mount path and vCenter address) are required strings with the same null rule
    /// as field 6.
    /// </summary>
    public string StrTargetVCenterIP { get; set; }

    /// <summary>
    /// 端口
    /// </summary>
    public int ITargetVCenterPort { get; set; }

    /// <summary>
    /// Fields 11 and 12 are required strings; the password travels as an ordinary Thrift string and
    /// is also included in ToString output.
    /// </summary>
    public string StrTargetVCenterUserName { get; set; }

    public string StrTargetVCenterPassword { get; set; }

    /// <summary>
    /// Fields 13 to 16 (host address, VM identifier, name, storage) are required strings, checked
    /// for null in that order by Write.
    /// </summary>
    public string StrTargetVHostIP { get; set; }

    public string StrTargetVMUuid { get; set; }

    public string StrTargetName { get; set; }

    public string StrTargetStorage { get; set; }

    /// <summary>
    /// Field 17, a required list of VMDisk structs, with the same empty-versus-null behaviour as
    /// PointList.
    /// </summary>
    public List<VMDisk> VecTargetDisks { get; set; }

    /// <summary>
    /// Field 18 and the only 64-bit value in the struct; Read accepts it only when the wire type is
    /// I64, so a sender that writes it as I32 has the value skipped and Read then throws for the
    /// missing field.
    /// </summary>
    public long ITargetMemorySize { get; set; }

    /// <summary>
    /// Fields 19 and 20 are required i32 values sent without any range check, so 0 or negative
    /// counts pass through unchanged.
    /// </summary>
    public int ITargetCpus { get; set; }

    public int ITargetCpuCores { get; set; }

    /// <summary>
    /// Fields 21 and 23 are required booleans; an unassigned instance writes false for each.
    /// </summary>
    public bool BIsPowerOn { get; set; }

    public string StrBackuptime { get; set; }

    public bool BIsTargetVHost { get; set; }

    /// <summary>
    /// Field 24, the last required field and the last one Read verifies.
    /// </summary>
    public int IDataFormat { get; set; }

    /// <summary>
    /// Field 25, the only optional field; it must be assigned through this property, not the
    /// backing field, for Write to include it.
    /// </summary>
    public VMNetworkAdapter VTargetNetAdapter
    {
      get
      {
        return _vTargetNetAdapter;
      }
      set
      {
        // Raising the flag here is what lets Write and ToString tell an assigned adapter from a
        // default one; assigning null still raises it, and the null check in Write then leaves the
        // field out.
        __isset.vTargetNetAdapter = true;
        this._vTargetNetAdapter = value;
      }
    }


    /// <summary>
    /// Public and a struct field, so callers can clear vTargetNetAdapter directly to stop field 25
    /// from being written without touching the stored adapter.
    /// </summary>
    public Isset __isset;

    /// <summary>
    /// Leaves every reference property null, so calling Write on a fresh instance emits fields 1 to
    /// 3 and then throws at BackupStorage.
    /// </summary>
    public VMFastRestoreMachineExecItem() {
    }

    /// <summary>
    /// Assigns all 24 required values but not VTargetNetAdapter, so the optional flag stays false
    /// until that property is set; lists and nested structs are stored as the caller's references,
    /// so later changes to them show up here.
    /// </summary>
    public VMFastRestoreMachineExecItem(int id, int iBackuptime, int iBackupMode, RPC.TASK.TaskStorage backupStorage, RPC.TASK.TaskOption backupOptions, string strBackupFolder, List<RPC.TASK.BackupPointItem> pointList, string strMountPath, string strTargetVCenterIP, int iTargetVCenterPort, string strTargetVCenterUserName, string strTargetVCenterPassword, string strTargetVHostIP, string strTargetVMUuid, string strTargetName, string strTargetStorage, List<VMDisk> vecTargetDisks, long iTargetMemorySize, int iTargetCpus, int iTargetCpuCores, bool bIsPowerOn, string strBackuptime, bool bIsTargetVHost, int iDataFormat) : this() {
      this.Id = id;
      this.IBackuptime = iBackuptime;
      this.IBackupMode = iBackupMode;
      this.BackupStorage = backupStorage;
      this.BackupOptions = backupOptions;
      this.StrBackupFolder = strBackupFolder;
      this.PointList = pointList;
      this.StrMountPath = strMountPath;
      this.StrTargetVCenterIP = strTargetVCenterIP;
      this.ITargetVCenterPort = iTargetVCenterPort;
      this.StrTargetVCenterUserName = strTargetVCenterUserName;
      this.StrTargetVCenterPassword = strTargetVCenterPassword;
      this.StrTargetVHostIP = strTargetVHostIP;
      this.StrTargetVMUuid = strTargetVMUuid;
      this.StrTargetName = strTargetName;
      this.StrTargetStorage = strTargetStorage;
      this.VecTargetDisks = vecTargetDisks;
      this.ITargetMemorySize = iTargetMemorySize;
      this.ITargetCpus = iTargetCpus;
      this.ITargetCpuCores = iTargetCpuCores;
      this.BIsPowerOn = bIsPowerOn;
      this.StrBackuptime = strBackuptime;
      this.BIsTargetVHost = bIsTargetVHost;
      this.IDataFormat = iDataFormat;
    }

    /// <summary>
    /// Fills this instance from the protocol and throws TProtocolException when any required field
    /// is absent or arrived with the wrong wire type.
    /// </summary>
    public void Read (TProtocol iprot)
    {
      // Paired with the decrement in the finally block so the protocol's nesting count is restored
      // even when a check below throws; nested Read calls on member structs add their own levels.
      iprot.IncrementRecursionDepth();
      try
      {
        // These locals restart as false on each call, so a reused instance must see every required
        // field again; field 25 has no local flag, and if it is absent an earlier
        // VTargetNetAdapter value on a reused instance is kept.
        bool isset_id = false;
        bool isset_iBackuptime = false;
        bool isset_iBackupMode = false;
        bool isset_backupStorage = false;
        bool isset_backupOptions = false;
        bool isset_strBackupFolder = false;
        bool isset_pointList = false;
        bool isset_strMountPath = false;
        bool isset_strTargetVCenterIP = false;
        bool isset_iTargetVCenterPort = false;
        bool isset_strTargetVCenterUserName = false;
        bool isset_strTargetVCenterPassword = false;
        bool isset_strTargetVHostIP = false;
        bool isset_strTargetVMUuid = false;
        bool isset_strTargetName = false;
        bool isset_strTargetStorage = false;
        bool isset_vecTargetDisks = false;
        bool isset_iTargetMemorySize = false;
        bool isset_iTargetCpus = false;
        bool isset_iTargetCpuCores = false;
        bool isset_bIsPowerOn = false;
        bool isset_strBackuptime = false;
        bool isset_bIsTargetVHost = false;
        bool isset_iDataFormat = false;
        TField field;
        iprot.ReadStructBegin();
        // Fields may arrive in any order, so the loop dispatches each one until the Stop marker
        // rather than reading a fixed sequence.
        while (true)
        {
          field = iprot.ReadFieldBegin();
          // Stop ends the struct; ReadFieldEnd is not called for it.
          if (field.Type == TType.Stop) { 
            break;
          }
          // Dispatch uses the numeric ID alone; field names play no part in matching.
          switch (field.ID)
          {
            // In each case a wrong wire type is skipped rather than rejected, which leaves the
            // local flag false; for example, if field 1 arrives as a String it is skipped and Read
            // later throws "required field Id not set".
            case 1:
              if (field.Type == TType.I32) {
                Id = iprot.ReadI32();
                isset_id = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 2:
              if (field.Type == TType.I32) {
                IBackuptime = iprot.ReadI32();
                isset_iBackuptime = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 3:
              if (field.Type == TType.I32) {
                IBackupMode = iprot.ReadI32();
                isset_iBackupMode = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 4:
              if (field.Type == TType.Struct) {
                // A new instance is created before its nested Read, and any required-field error
                // inside TaskStorage propagates out of this Read.
                BackupStorage = new RPC.TASK.TaskStorage();
                BackupStorage.Read(iprot);
                isset_backupStorage = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 5:
              if (field.Type == TType.Struct) {
                BackupOptions = new RPC.TASK.TaskOption();
                BackupOptions.Read(iprot);
                isset_backupOptions = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 6:
              if (field.Type == TType.String) {
                StrBackupFolder = iprot.ReadString();
                isset_strBackupFolder = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 7:
              if (field.Type == TType.List) {
                {
                  // A fresh list replaces any earlier one, so a repeated field 7 keeps only its
                  // last occurrence.
                  PointList = new List<RPC.TASK.BackupPointItem>();
                  TList _list27 = iprot.ReadListBegin();
                  // The element count comes from the list header; each element is read as a struct
                  // regardless of the element type the header declares, and a count of 0 still
                  // marks the field as set.
                  for( int _i28 = 0; _i28 < _list27.Count; ++_i28)
                  {
                    RPC.TASK.BackupPointItem _elem29;
                    _elem29 = new RPC.TASK.BackupPointItem();
                    _elem29.Read(iprot);
                    PointList.Add(_elem29);
                  }
                  iprot.ReadListEnd();
                }
                isset_pointList = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 8:
              if (field.Type == TType.String) {
                StrMountPath = iprot.ReadString();
                isset_strMountPath = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 9:
              if (field.Type == TType.String) {
                StrTargetVCenterIP = iprot.ReadString();
                isset_strTargetVCenterIP = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 10:
              if (field.Type == TType.I32) {
                ITargetVCenterPort = iprot.ReadI32();
                isset_iTargetVCenterPort = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 11:
              if (field.Type == TType.String) {
                StrTargetVCenterUserName = iprot.ReadString();
                isset_strTargetVCenterUserName = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 12:
              if (field.Type == TType.String) {
                StrTargetVCenterPassword = iprot.ReadString();
                isset_strTargetVCenterPassword = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 13:
              if (field.Type == TType.String) {
                StrTargetVHostIP = iprot.ReadString();
                isset_strTargetVHostIP = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 14:
              if (field.Type == TType.String) {
                StrTargetVMUuid = iprot.ReadString();
                isset_strTargetVMUuid = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 15:
              if (field.Type == TType.String) {
                StrTargetName = iprot.ReadString();
                isset_strTargetName = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 16:
              if (field.Type == TType.String) {
                StrTargetStorage = iprot.ReadString();
                isset_strTargetStorage = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 17:
              if (field.Type == TType.List) {
                {
                  // Same pattern as field 7: a fresh list, elements read as VMDisk structs, with
                  // the count taken from the header.
                  VecTargetDisks = new List<VMDisk>();
                  TList _list30 = iprot.ReadListBegin();
                  for( int _i31 = 0; _i31 < _list30.Count; ++_i31)
                  {
                    VMDisk _elem32;
                    _elem32 = new VMDisk();
                    _elem32.Read(iprot);
                    VecTargetDisks.Add(_elem32);
                  }
                  iprot.ReadListEnd();
                }
                isset_vecTargetDisks = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 18:
              if (field.Type == TType.I64) {
                ITargetMemorySize = iprot.ReadI64();
                isset_iTargetMemorySize = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 19:
              if (field.Type == TType.I32) {
                ITargetCpus = iprot.ReadI32();
                isset_iTargetCpus = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 20:
              if (field.Type == TType.I32) {
                ITargetCpuCores = iprot.ReadI32();
                isset_iTargetCpuCores = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 21:
              if (field.Type == TType.Bool) {
                BIsPowerOn = iprot.ReadBool();
                isset_bIsPowerOn = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 22:
              if (field.Type == TType.String) {
                StrBackuptime = iprot.ReadString();
                isset_strBackuptime = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 23:
              if (field.Type == TType.Bool) {
                BIsTargetVHost = iprot.ReadBool();
                isset_bIsTargetVHost = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 24:
              if (field.Type == TType.I32) {
                IDataFormat = iprot.ReadI32();
                isset_iDataFormat = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 25:
              if (field.Type == TType.Struct) {
                // Assigning through the property raises __isset, so an adapter received here is
                // written again by Write after a round trip.
                VTargetNetAdapter = new VMNetworkAdapter();
                VTargetNetAdapter.Read(iprot);
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            // Unknown IDs are consumed and ignored, so messages carrying fields this class does
            // not define can still be read.
            default: 
              TProtocolUtil.Skip(iprot, field.Type);
              break;
          }
          // Called once per non-Stop field, including skipped and unknown ones, to keep the
          // protocol's field framing balanced.
          iprot.ReadFieldEnd();
        }
        iprot.ReadStructEnd();
        // These checks run only after ReadStructEnd, so the whole struct is consumed before any
        // error; when several fields are missing, the exception names the lowest-numbered one.
        if (!isset_id)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field Id not set");
        if (!isset_iBackuptime)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field IBackuptime not set");
        if (!isset_iBackupMode)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field IBackupMode not set");
        if (!isset_backupStorage)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field BackupStorage not set");
        if (!isset_backupOptions)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field BackupOptions not set");
        if (!isset_strBackupFolder)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field StrBackupFolder not set");
        if (!isset_pointList)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field PointList not set");
        if (!isset_strMountPath)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field StrMountPath not set");
        if (!isset_strTargetVCenterIP)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field StrTargetVCenterIP not set");
        if (!isset_iTargetVCenterPort)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field ITargetVCenterPort not set");
        if (!isset_strTargetVCenterUserName)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field StrTargetVCenterUserName not set");
        if (!isset_strTargetVCenterPassword)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field StrTargetVCenterPassword not set");
        if (!isset_strTargetVHostIP)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field StrTargetVHostIP not set");
        if (!isset_strTargetVMUuid)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field StrTargetVMUuid not set");
        if (!isset_strTargetName)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field StrTargetName not set");
        if (!isset_strTargetStorage)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field StrTargetStorage not set");
        if (!isset_vecTargetDisks)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field VecTargetDisks not set");
        if (!isset_iTargetMemorySize)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field ITargetMemorySize not set");
        if (!isset_iTargetCpus)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field ITargetCpus not set");
        if (!isset_iTargetCpuCores)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field ITargetCpuCores not set");
        if (!isset_bIsPowerOn)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field BIsPowerOn not set");
        if (!isset_strBackuptime)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field StrBackuptime not set");
        if (!isset_bIsTargetVHost)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field BIsTargetVHost not set");
        if (!isset_iDataFormat)
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field IDataFormat not set");
      }
      finally
      {
        // Runs on success and on every exception above, keeping the depth count matched to the
        // increment at entry.
        iprot.DecrementRecursionDepth();
      }
    }

    /// <summary>
    /// Serializes fields 1 to 24 in ID order, then field 25 if flagged and non-null, then the Stop
    /// marker.
    /// </summary>
    public void Write(TProtocol oprot) {
      oprot.IncrementRecursionDepth();
      try
      {
        TStruct struc = new TStruct("VMFastRestoreMachineExecItem");
        oprot.WriteStructBegin(struc);
        // One TField object is reused and overwritten for every field, because each
        // WriteFieldBegin call reads its name, type and ID immediately.
        TField field = new TField();
        field.Name = "id";
        field.Type = TType.I32;
        field.ID = 1;
        oprot.WriteFieldBegin(field);
        // Value-type fields have no null check and are always written.
        oprot.WriteI32(Id);
        oprot.WriteFieldEnd();
        field.Name = "iBackuptime";
        field.Type = TType.I32;
        field.ID = 2;
        oprot.WriteFieldBegin(field);
        oprot.WriteI32(IBackuptime);
        oprot.WriteFieldEnd();
        field.Name = "iBackupMode";
        field.Type = TType.I32;
        field.ID = 3;
        oprot.WriteFieldBegin(field);
        oprot.WriteI32(IBackupMode);
        oprot.WriteFieldEnd();
        // The check comes before WriteFieldBegin, so no half-written field header is left, but
        // fields 1 to 3 are already in the output; a caller that catches this must discard what
        // was written.
        if (BackupStorage == null) {
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field BackupStorage not set");
        }
        field.Name = "backupStorage";
        field.Type = TType.Struct;
        field.ID = 4;
        oprot.WriteFieldBegin(field);
        BackupStorage.Write(oprot);
        oprot.WriteFieldEnd();
        if (BackupOptions == null) {
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field BackupOptions not set");
        }
        field.Name = "backupOptions";
        field.Type = TType.Struct;
        field.ID = 5;
        oprot.WriteFieldBegin(field);
        BackupOptions.Write(oprot);
        oprot.WriteFieldEnd();
        if (StrBackupFolder == null) {
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field StrBackupFolder not set");
        }
        field.Name = "strBackupFolder";
        field.Type = TType.String;
        field.ID = 6;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrBackupFolder);
        oprot.WriteFieldEnd();
        if (PointList == null) {
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field PointList not set");
        }
        field.Name = "pointList";
        field.Type = TType.List;
        field.ID = 7;
        oprot.WriteFieldBegin(field);
        {
          // The list header declares Struct elements and the count taken before iterating, so the
          // list must not change while it is being written.
          oprot.WriteListBegin(new TList(TType.Struct, PointList.Count));
          foreach (RPC.TASK.BackupPointItem _iter33 in PointList)
          {
            _iter33.Write(oprot);
          }
          oprot.WriteListEnd();
        }
        oprot.WriteFieldEnd();
        if (StrMountPath == null) {
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field StrMountPath not set");
        }
        field.Name = "strMountPath";
        field.Type = TType.String;
        field.ID = 8;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrMountPath);
        oprot.WriteFieldEnd();
        if (StrTargetVCenterIP == null) {
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field StrTargetVCenterIP not set");
        }
        field.Name = "strTargetVCenterIP";
        field.Type = TType.String;
        field.ID = 9;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrTargetVCenterIP);
        oprot.WriteFieldEnd();
        field.Name = "iTargetVCenterPort";
        field.Type = TType.I32;
        field.ID = 10;
        oprot.WriteFieldBegin(field);
        oprot.WriteI32(ITargetVCenterPort);
        oprot.WriteFieldEnd();
        if (StrTargetVCenterUserName == null) {
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field StrTargetVCenterUserName not set");
        }
        field.Name = "strTargetVCenterUserName";
        field.Type = TType.String;
        field.ID = 11;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrTargetVCenterUserName);
        oprot.WriteFieldEnd();
        if (StrTargetVCenterPassword == null) {
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field StrTargetVCenterPassword not set");
        }
        field.Name = "strTargetVCenterPassword";
        field.Type = TType.String;
        field.ID = 12;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrTargetVCenterPassword);
        oprot.WriteFieldEnd();
        if (StrTargetVHostIP == null) {
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field StrTargetVHostIP not set");
        }
        field.Name = "strTargetVHostIP";
        field.Type = TType.String;
        field.ID = 13;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrTargetVHostIP);
        oprot.WriteFieldEnd();
        if (StrTargetVMUuid == null) {
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field StrTargetVMUuid not set");
        }
        field.Name = "strTargetVMUuid";
        field.Type = TType.String;
        field.ID = 14;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrTargetVMUuid);
        oprot.WriteFieldEnd();
        if (StrTargetName == null) {
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field StrTargetName not set");
        }
        field.Name = "strTargetName";
        field.Type = TType.String;
        field.ID = 15;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrTargetName);
        oprot.WriteFieldEnd();
        if (StrTargetStorage == null) {
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field StrTargetStorage not set");
        }
        field.Name = "strTargetStorage";
        field.Type = TType.String;
        field.ID = 16;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrTargetStorage);
        oprot.WriteFieldEnd();
        if (VecTargetDisks == null) {
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field VecTargetDisks not set");
        }
        field.Name = "vecTargetDisks";
        field.Type = TType.List;
        field.ID = 17;
        oprot.WriteFieldBegin(field);
        {
          // Same framing as PointList, with VecTargetDisks.Count as the declared length.
          oprot.WriteListBegin(new TList(TType.Struct, VecTargetDisks.Count));
          foreach (VMDisk _iter34 in VecTargetDisks)
          {
            _iter34.Write(oprot);
          }
          oprot.WriteListEnd();
        }
        oprot.WriteFieldEnd();
        field.Name = "iTargetMemorySize";
        field.Type = TType.I64;
        field.ID = 18;
        oprot.WriteFieldBegin(field);
        oprot.WriteI64(ITargetMemorySize);
        oprot.WriteFieldEnd();
        field.Name = "iTargetCpus";
        field.Type = TType.I32;
        field.ID = 19;
        oprot.WriteFieldBegin(field);
        oprot.WriteI32(ITargetCpus);
        oprot.WriteFieldEnd();
        field.Name = "iTargetCpuCores";
        field.Type = TType.I32;
        field.ID = 20;
        oprot.WriteFieldBegin(field);
        oprot.WriteI32(ITargetCpuCores);
        oprot.WriteFieldEnd();
        field.Name = "bIsPowerOn";
        field.Type = TType.Bool;
        field.ID = 21;
        oprot.WriteFieldBegin(field);
        oprot.WriteBool(BIsPowerOn);
        oprot.WriteFieldEnd();
        if (StrBackuptime == null) {
          throw new TProtocolException(TProtocolException.INVALID_DATA, "required field StrBackuptime not set");
        }
        field.Name = "strBackuptime";
        field.Type = TType.String;
        field.ID = 22;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrBackuptime);
        oprot.WriteFieldEnd();
        field.Name = "bIsTargetVHost";
        field.Type = TType.Bool;
        field.ID = 23;
        oprot.WriteFieldBegin(field);
        oprot.WriteBool(BIsTargetVHost);
        oprot.WriteFieldEnd();
        field.Name = "iDataFormat";
        field.Type = TType.I32;
        field.ID = 24;
        oprot.WriteFieldBegin(field);
        oprot.WriteI32(IDataFormat);
        oprot.WriteFieldEnd();
        // Both conditions must hold: the flag shows the property was assigned, and the null test
        // skips an adapter that was assigned as null.
        if (VTargetNetAdapter != null && __isset.vTargetNetAdapter) {
          field.Name = "vTargetNetAdapter";
          field.Type = TType.Struct;
          field.ID = 25;
          oprot.WriteFieldBegin(field);
          VTargetNetAdapter.Write(oprot);
          oprot.WriteFieldEnd();
        }
        // The Stop marker is what ends the loop in Read, so it must follow the last field.
        oprot.WriteFieldStop();
        oprot.WriteStructEnd();
      }
      finally
      {
        // Restores the depth count even if a null check or a nested Write throws.
        oprot.DecrementRecursionDepth();
      }
    }

    /// <summary>
    /// Builds a one-line debug text of all properties, adding field 25 only under the same
    /// condition Write uses.
    /// </summary>
    public override string ToString() {
      var __sb = new StringBuilder("VMFastRestoreMachineExecItem(");
      // Every item, the first included, is preceded by ", ", so the text begins like
      // "VMFastRestoreMachineExecItem(, Id: 5, IBackuptime: ...".
      __sb.Append(", Id: ");
      __sb.Append(Id);
      __sb.Append(", IBackuptime: ");
      __sb.Append(IBackuptime);
      __sb.Append(", IBackupMode: ");
      __sb.Append(IBackupMode);
      __sb.Append(", BackupStorage: ");
      __sb.Append(BackupStorage== null ? "<null>" : BackupStorage.ToString());
      __sb.Append(", BackupOptions: ");
      __sb.Append(BackupOptions== null ? "<null>" : BackupOptions.ToString());
      __sb.Append(", StrBackupFolder: ");
      __sb.Append(StrBackupFolder);
      __sb.Append(", PointList: ");
      // Lists are passed to StringBuilder.Append(object), which uses List's ToString and therefore
      // prints the list's type name rather than its elements; a null list adds nothing after the
      // label.
      __sb.Append(PointList);
      __sb.Append(", StrMountPath: ");
      __sb.Append(StrMountPath);
      __sb.Append(", StrTargetVCenterIP: ");
      __sb.Append(StrTargetVCenterIP);
      __sb.Append(", ITargetVCenterPort: ");
      __sb.Append(ITargetVCenterPort);
      __sb.Append(", StrTargetVCenterUserName: ");
      __sb.Append(StrTargetVCenterUserName);
      __sb.Append(", StrTargetVCenterPassword: ");
      // The password is printed in the same way as the other strings.
      __sb.Append(StrTargetVCenterPassword);
      __sb.Append(", StrTargetVHostIP: ");
      __sb.Append(StrTargetVHostIP);
      __sb.Append(", StrTargetVMUuid: ");
      __sb.Append(StrTargetVMUuid);
      __sb.Append(", StrTargetName: ");
      __sb.Append(StrTargetName);
      __sb.Append(", StrTargetStorage: ");
      __sb.Append(StrTargetStorage);
      __sb.Append(", VecTargetDisks: ");
      __sb.Append(VecTargetDisks);
      __sb.Append(", ITargetMemorySize: ");
      __sb.Append(ITargetMemorySize);
      __sb.Append(", ITargetCpus: ");
      __sb.Append(ITargetCpus);
      __sb.Append(", ITargetCpuCores: ");
      __sb.Append(ITargetCpuCores);
      __sb.Append(", BIsPowerOn: ");
      __sb.Append(BIsPowerOn);
      __sb.Append(", StrBackuptime: ");
      __sb.Append(StrBackuptime);
      __sb.Append(", BIsTargetVHost: ");
      __sb.Append(BIsTargetVHost);
      __sb.Append(", IDataFormat: ");
      __sb.Append(IDataFormat);
      // With the outer check both flagged and non-null, the inner null test always takes its
      // second branch.
      if (VTargetNetAdapter != null && __isset.vTargetNetAdapter) {
        __sb.Append(", VTargetNetAdapter: ");
        __sb.Append(VTargetNetAdapter== null ? "<null>" : VTargetNetAdapter.ToString());
      }
      __sb.Append(")");
      return __sb.ToString();
    }

  }

}
