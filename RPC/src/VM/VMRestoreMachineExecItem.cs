/*
 * Describes one VM within a restore task: its source identifiers and name, the target connection
 * details, the target name and storage, the backup it restores from (folder, time as a string and
 * as a number, mode, storage and point list), and the CPU, memory and disk settings for the
 * target. Read walks the incoming fields until Stop, dispatching on field IDs 1 to 20 and skipping
 * any field with an unknown ID or an unexpected type. Nested TaskStorage, BackupPointItem and
 * VMDisk objects read and write themselves on the same stream. Write emits the fields in ascending
 * ID order, leaving out each null string, struct or list but always writing the bool, int and long
 * members.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Thrift;
using Thrift.Protocol;

namespace RPC.VM
{

/// <summary>
/// One VM of a restore task.
/// </summary>
[Serializable]
public partial class VMRestoreMachineExecItem : TBase
{
  /// <summary>
  /// StrSrcUuid and StrSrcRealUuid travel as separate fields 1 and 2; nothing in this class checks
  /// or relates their values.
  /// </summary>
  public string StrSrcUuid { get; set; }
  public string StrSrcRealUuid { get; set; }
  public string StrSrcName { get; set; }
  /// <summary>
  /// As a bool this field is always written, so an unset flag arrives as false.
  /// </summary>
  public bool BIsNew { get; set; }
  public string StrTargetVCenterIP { get; set; }
  /// <summary>
  /// This field is always serialized; on a new object, a message without field 6 leaves the port at
  /// 0 after Read, and no range check is made here.
  /// </summary>
  public int ITargetVCenterPort { get; set; }
  public string StrTargetVCenterUserName { get; set; }
  /// <summary>
  /// This field is sent as field 8 only when it is non-null, so like the user name it is optional
  /// on the wire.
  /// </summary>
  public string StrTargetVCenterPassword { get; set; }
  public string StrTargetVHostIP { get; set; }
  public string StrTargetName { get; set; }
  public string StrTargetStorage { get; set; }
  public string StrBackupFolder { get; set; }
  /// <summary>
  /// StrBackuptime (field 13) and IBackuptime (field 14) are read and written independently; this
  /// class never derives one from the other or checks that they agree.
  /// </summary>
  public string StrBackuptime { get; set; }
  public long IBackuptime { get; set; }
  /// <summary>
  /// This field is always written, so an unset mode travels as 0.
  /// </summary>
  public int IBackupMode { get; set; }
  public RPC.TASK.TaskStorage BackupStorage { get; set; }
  public List<RPC.TASK.BackupPointItem> PointList { get; set; }
  public int ITargetCpuCore { get; set; }
  /// <summary>
  /// This is a long, wider than the int ITargetCpuCore; like the other value fields, it stays at 0
  /// on a new object when field 19 is absent.
  /// </summary>
  public long ITargetMemorySize { get; set; }
  /// <summary>
  /// Each VMDisk is a nested struct, and an empty list and a null list remain distinct across Write
  /// and Read.
  /// </summary>
  public List<VMDisk> VecTargetDisks { get; set; }

  public VMRestoreMachineExecItem() {
  }

  public void Read (TProtocol iprot)
  {
    // The nested reads below run inside this try block, so the finally block restores the counter
    // even if one of them throws.
    iprot.IncrementRecursionDepth();
    try
    {
      TField field;
      iprot.ReadStructBegin();
      while (true)
      {
        // Fields may arrive in any order and may repeat; a repeated ID overwrites the earlier
        // value, and for lists it replaces the whole list.
        field = iprot.ReadFieldBegin();
        if (field.Type == TType.Stop) { 
          break;
        }
        switch (field.ID)
        {
          case 1:
            if (field.Type == TType.String) {
              StrSrcUuid = iprot.ReadString();
            } else { 
              // Skipping consumes the mismatched value so the stream stays at the next field
              // header; the property keeps whatever it held before.
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 2:
            if (field.Type == TType.String) {
              StrSrcRealUuid = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 3:
            if (field.Type == TType.String) {
              StrSrcName = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 4:
            if (field.Type == TType.Bool) {
              BIsNew = iprot.ReadBool();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 5:
            if (field.Type == TType.String) {
              StrTargetVCenterIP = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 6:
            if (field.Type == TType.I32) {
              ITargetVCenterPort = iprot.ReadI32();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 7:
            if (field.Type == TType.String) {
              StrTargetVCenterUserName = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 8:
            if (field.Type == TType.String) {
              StrTargetVCenterPassword = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 9:
            if (field.Type == TType.String) {
              StrTargetVHostIP = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 10:
            if (field.Type == TType.String) {
              StrTargetName = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 11:
            if (field.Type == TType.String) {
              StrTargetStorage = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 12:
            if (field.Type == TType.String) {
              StrBackupFolder = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 13:
            if (field.Type == TType.String) {
              StrBackuptime = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 14:
            if (field.Type == TType.I64) {
              // IBackuptime arrives as a 64-bit integer under ID 14, unlike the string form under
              // ID 13; a value of the wrong type here is skipped rather than converted.
              IBackuptime = iprot.ReadI64();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 15:
            if (field.Type == TType.I32) {
              IBackupMode = iprot.ReadI32();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 16:
            if (field.Type == TType.Struct) {
              // A fresh TaskStorage replaces any earlier one, then reads its own fields up to its
              // own Stop marker before control returns to this loop.
              BackupStorage = new RPC.TASK.TaskStorage();
              BackupStorage.Read(iprot);
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 17:
            if (field.Type == TType.List) {
              {
                // Building the list before reading its header means a zero-count list reads back
                // as empty, not null.
                PointList = new List<RPC.TASK.BackupPointItem>();
                TList _list0 = iprot.ReadListBegin();
                for( int _i0 = 0; _i0 < _list0.Count; ++_i0)
                {
                  RPC.TASK.BackupPointItem _elem0 = new RPC.TASK.BackupPointItem();
                  _elem0.Read(iprot);
                  PointList.Add(_elem0);
                }
                iprot.ReadListEnd();
              }
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 18:
            if (field.Type == TType.I32) {
              // CPU cores are read as a 32-bit int and memory size as a 64-bit long; the code
              // applies no unit or bounds to either.
              ITargetCpuCore = iprot.ReadI32();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 19:
            if (field.Type == TType.I64) {
              ITargetMemorySize = iprot.ReadI64();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 20:
            if (field.Type == TType.List) {
              {
                // Disks are read the same way as PointList: one VMDisk per announced element, in
                // wire order.
                VecTargetDisks = new List<VMDisk>();
                TList _list1 = iprot.ReadListBegin();
                for( int _i1 = 0; _i1 < _list1.Count; ++_i1)
                {
                  VMDisk _elem1 = new VMDisk();
                  _elem1.Read(iprot);
                  VecTargetDisks.Add(_elem1);
                }
                iprot.ReadListEnd();
              }
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          default: 
            // A field ID the switch has no case for, such as 21, is consumed and dropped, so the
            // rest of the message still reads.
            TProtocolUtil.Skip(iprot, field.Type);
            break;
        }
        iprot.ReadFieldEnd();
      }
      // After Stop the struct end is consumed. Properties whose fields never arrived keep the
      // values they had before Read, which for a new object are null, 0 or false.
      iprot.ReadStructEnd();
    }
    finally
    {
      iprot.DecrementRecursionDepth();
    }
  }

  public void Write(TProtocol oprot) {
    oprot.IncrementRecursionDepth();
    try
    {
      TStruct struc = new TStruct("VMRestoreMachineExecItem");
      oprot.WriteStructBegin(struc);
      // One TField is reused for every field; Name, Type and ID are all reset before each
      // WriteFieldBegin, so nothing carries over from the previous field.
      TField field = new TField();
      // Null strings are left out here and in each similar check below, so Read on the other side
      // sees no field and leaves the property null.
      if (StrSrcUuid != null) {
        field.Name = "strSrcUuid";
        field.Type = TType.String;
        field.ID = 1;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrSrcUuid);
        oprot.WriteFieldEnd();
      }
      if (StrSrcRealUuid != null) {
        field.Name = "strSrcRealUuid";
        field.Type = TType.String;
        field.ID = 2;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrSrcRealUuid);
        oprot.WriteFieldEnd();
      }
      if (StrSrcName != null) {
        field.Name = "strSrcName";
        field.Type = TType.String;
        field.ID = 3;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrSrcName);
        oprot.WriteFieldEnd();
      }
      field.Name = "bIsNew";
      field.Type = TType.Bool;
      field.ID = 4;
      oprot.WriteFieldBegin(field);
      oprot.WriteBool(BIsNew);
      oprot.WriteFieldEnd();
      if (StrTargetVCenterIP != null) {
        field.Name = "strTargetVCenterIP";
        field.Type = TType.String;
        field.ID = 5;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrTargetVCenterIP);
        oprot.WriteFieldEnd();
      }
      field.Name = "iTargetVCenterPort";
      field.Type = TType.I32;
      field.ID = 6;
      oprot.WriteFieldBegin(field);
      oprot.WriteI32(ITargetVCenterPort);
      oprot.WriteFieldEnd();
      if (StrTargetVCenterUserName != null) {
        field.Name = "strTargetVCenterUserName";
        field.Type = TType.String;
        field.ID = 7;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrTargetVCenterUserName);
        oprot.WriteFieldEnd();
      }
      if (StrTargetVCenterPassword != null) {
        field.Name = "strTargetVCenterPassword";
        field.Type = TType.String;
        field.ID = 8;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrTargetVCenterPassword);
        oprot.WriteFieldEnd();
      }
      if (StrTargetVHostIP != null) {
        field.Name = "strTargetVHostIP";
        field.Type = TType.String;
        field.ID = 9;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrTargetVHostIP);
        oprot.WriteFieldEnd();
      }
      if (StrTargetName != null) {
        field.Name = "strTargetName";
        field.Type = TType.String;
        field.ID = 10;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrTargetName);
        oprot.WriteFieldEnd();
      }
      if (StrTargetStorage != null) {
        field.Name = "strTargetStorage";
        field.Type = TType.String;
        field.ID = 11;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrTargetStorage);
        oprot.WriteFieldEnd();
      }
      if (StrBackupFolder != null) {
        field.Name = "strBackupFolder";
        field.Type = TType.String;
        field.ID = 12;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrBackupFolder);
        oprot.WriteFieldEnd();
      }
      if (StrBackuptime != null) {
        field.Name = "strBackuptime";
        field.Type = TType.String;
        field.ID = 13;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrBackuptime);
        oprot.WriteFieldEnd();
      }
      // IBackuptime and IBackupMode are written even when zero, between the optional string 13 and
      // the optional struct 16, which keeps the ascending ID order.
      field.Name = "iBackuptime";
      field.Type = TType.I64;
      field.ID = 14;
      oprot.WriteFieldBegin(field);
      oprot.WriteI64(IBackuptime);
      oprot.WriteFieldEnd();
      field.Name = "iBackupMode";
      field.Type = TType.I32;
      field.ID = 15;
      oprot.WriteFieldBegin(field);
      oprot.WriteI32(IBackupMode);
      oprot.WriteFieldEnd();
      if (BackupStorage != null) {
        field.Name = "backupStorage";
        field.Type = TType.Struct;
        field.ID = 16;
        oprot.WriteFieldBegin(field);
        BackupStorage.Write(oprot);
        oprot.WriteFieldEnd();
      }
      if (PointList != null) {
        field.Name = "pointList";
        field.Type = TType.List;
        field.ID = 17;
        oprot.WriteFieldBegin(field);
        {
          // Every PointList element must be non-null, since each one is asked to write itself
          // after the header gives the Struct element type and the count.
          oprot.WriteListBegin(new TList(TType.Struct, PointList.Count));
          foreach (RPC.TASK.BackupPointItem _iter2 in PointList)
          {
            _iter2.Write(oprot);
          }
          oprot.WriteListEnd();
        }
        oprot.WriteFieldEnd();
      }
      field.Name = "iTargetCpuCore";
      field.Type = TType.I32;
      field.ID = 18;
      oprot.WriteFieldBegin(field);
      oprot.WriteI32(ITargetCpuCore);
      oprot.WriteFieldEnd();
      field.Name = "iTargetMemorySize";
      field.Type = TType.I64;
      field.ID = 19;
      oprot.WriteFieldBegin(field);
      oprot.WriteI64(ITargetMemorySize);
      oprot.WriteFieldEnd();
      // VecTargetDisks is the last field before Stop; a null list is omitted, while an empty one
      // is written with count 0.
      if (VecTargetDisks != null) {
        field.Name = "vecTargetDisks";
        field.Type = TType.List;
        field.ID = 20;
        oprot.WriteFieldBegin(field);
        {
          oprot.WriteListBegin(new TList(TType.Struct, VecTargetDisks.Count));
          foreach (VMDisk _iter3 in VecTargetDisks)
          {
            _iter3.Write(oprot);
          }
          oprot.WriteListEnd();
        }
        oprot.WriteFieldEnd();
      }
      // The Stop field closes the struct so the reader's loop ends here; without it, Read would
      // continue into whatever bytes follow.
      oprot.WriteFieldStop();
      oprot.WriteStructEnd();
    }
    finally
    {
      // The finally block lowers the depth even if a nested Write throws, which keeps the
      // protocol's counter balanced for later calls.
      oprot.DecrementRecursionDepth();
    }
  }

  /// <summary>
  /// For example, with only StrSrcName "vm1" set, the other strings print as nothing, the numbers
  /// as 0, BIsNew as False, and the struct and lists as "&lt;null&gt;".
  /// </summary>
  public override string ToString() {
    StringBuilder __sb = new StringBuilder("VMRestoreMachineExecItem(");
    __sb.Append("StrSrcUuid: ");
    __sb.Append(StrSrcUuid);
    __sb.Append(", StrSrcRealUuid: ");
    __sb.Append(StrSrcRealUuid);
    __sb.Append(", StrSrcName: ");
    __sb.Append(StrSrcName);
    __sb.Append(", BIsNew: ");
    __sb.Append(BIsNew);
    __sb.Append(", StrTargetVCenterIP: ");
    __sb.Append(StrTargetVCenterIP);
    __sb.Append(", ITargetVCenterPort: ");
    __sb.Append(ITargetVCenterPort);
    __sb.Append(", StrTargetVCenterUserName: ");
    __sb.Append(StrTargetVCenterUserName);
    __sb.Append(", StrTargetVCenterPassword: ");
    __sb.Append(StrTargetVCenterPassword);
    __sb.Append(", StrTargetVHostIP: ");
    __sb.Append(StrTargetVHostIP);
    __sb.Append(", StrTargetName: ");
    __sb.Append(StrTargetName);
    __sb.Append(", StrTargetStorage: ");
    __sb.Append(StrTargetStorage);
    __sb.Append(", StrBackupFolder: ");
    __sb.Append(StrBackupFolder);
    __sb.Append(", StrBackuptime: ");
    __sb.Append(StrBackuptime);
    __sb.Append(", IBackuptime: ");
    __sb.Append(IBackuptime);
    __sb.Append(", IBackupMode: ");
    __sb.Append(IBackupMode);
    __sb.Append(", BackupStorage: ");
    __sb.Append(BackupStorage== null ? "<null>" : BackupStorage.ToString());
    __sb.Append(", PointList: ");
    __sb.Append(PointList == null ? "<null>" : "{" + string.Join(", ", PointList) + "}");
    __sb.Append(", ITargetCpuCore: ");
    __sb.Append(ITargetCpuCore);
    __sb.Append(", ITargetMemorySize: ");
    __sb.Append(ITargetMemorySize);
    __sb.Append(", VecTargetDisks: ");
    // Lists print as "{a, b}" using each element's ToString, and an empty list prints as "{}".
    __sb.Append(VecTargetDisks == null ? "<null>" : "{" + string.Join(", ", VecTargetDisks) + "}");
    __sb.Append(")");
    return __sb.ToString();
  }

}
}
