/*
 * Moves one virtual machine's entry of a backup task across a Thrift protocol. The entry holds
 * identifiers, connection details for the managing server and host, a backup mode, folder and
 * mount paths, an optional dependency point and a list of disk identifiers. Read fills the
 * fourteen properties by field ID until the stop marker, and Write emits them in ascending ID
 * order. Write always sends the port, host flag and mode, and sends every other property only when
 * it is non-null. The nested point is delegated to BackupPointItem's own Read and Write, under the
 * same depth accounting as this struct.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Thrift;
using Thrift.Protocol;

namespace RPC.VM
{

/// <summary>
/// One VM of a backup task.
/// </summary>
[Serializable]
public partial class VMBackupMachineExecItem : TBase
{
  public string StrUuid { get; set; }
  public string StrRealUuid { get; set; }
  public string StrVmName { get; set; }
  public string StrVCenterIP { get; set; }
  public int IVCenterPort { get; set; }
  public string StrVCenterUserName { get; set; }
  public string StrVCenterPassword { get; set; }
  public string StrVHostIP { get; set; }
  public bool BIsHost { get; set; }
  public int BackupMode { get; set; }
  public string StrBackupFolder { get; set; }
  public string StrMountPath { get; set; }
  public RPC.TASK.BackupPointItem DependePoint { get; set; }
  public List<string> VecDiskUuids { get; set; }

  public VMBackupMachineExecItem() {
  }

  public void Read (TProtocol iprot)
  {
    // Raising the depth here means the nested BackupPointItem read in field 13 counts one level
    // deeper, which lets the protocol enforce its nesting limit. The finally block undoes the
    // increment even if a read throws.
    iprot.IncrementRecursionDepth();
    try
    {
      TField field;
      iprot.ReadStructBegin();
      while (true)
      {
        // Each pass reads one field header. The Stop type written by Write's WriteFieldStop ends
        // the loop.
        field = iprot.ReadFieldBegin();
        if (field.Type == TType.Stop) { 
          break;
        }
        switch (field.ID)
        {
          case 1:
            // When the wire type differs from the expected one, the value is skipped rather than
            // misread, and the property keeps whatever it held before. Every case below follows
            // this rule.
            if (field.Type == TType.String) {
              StrUuid = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 2:
            if (field.Type == TType.String) {
              StrRealUuid = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 3:
            if (field.Type == TType.String) {
              StrVmName = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 4:
            if (field.Type == TType.String) {
              StrVCenterIP = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 5:
            if (field.Type == TType.I32) {
              IVCenterPort = iprot.ReadI32();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 6:
            if (field.Type == TType.String) {
              StrVCenterUserName = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 7:
            if (field.Type == TType.String) {
              StrVCenterPassword = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 8:
            if (field.Type == TType.String) {
              StrVHostIP = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 9:
            if (field.Type == TType.Bool) {
              BIsHost = iprot.ReadBool();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 10:
            if (field.Type == TType.I32) {
              BackupMode = iprot.ReadI32();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 11:
            if (field.Type == TType.String) {
              StrBackupFolder = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 12:
            if (field.Type == TType.String) {
              StrMountPath = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 13:
            if (field.Type == TType.Struct) {
              // A fresh point object is created each time field 13 appears, so a repeated field
              // replaces the earlier point rather than merging into it.
              DependePoint = new RPC.TASK.BackupPointItem();
              DependePoint.Read(iprot);
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 14:
            if (field.Type == TType.List) {
              {
                // Elements are bare strings read one after another. For example, a header of
                // String with count 3 leads to three ReadString calls, and ReadListEnd then closes
                // the list.
                VecDiskUuids = new List<string>();
                TList _list0 = iprot.ReadListBegin();
                for( int _i0 = 0; _i0 < _list0.Count; ++_i0)
                {
                  VecDiskUuids.Add(iprot.ReadString());
                }
                iprot.ReadListEnd();
              }
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          // Unknown IDs are consumed by type, so the stream stays aligned on the next field
          // header.
          default: 
            TProtocolUtil.Skip(iprot, field.Type);
            break;
        }
        // This is called for every field, skipped ones included, which keeps the protocol's field
        // framing matched.
        iprot.ReadFieldEnd();
      }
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
      TStruct struc = new TStruct("VMBackupMachineExecItem");
      oprot.WriteStructBegin(struc);
      // One TField is reused for every field. Each block sets name, type and ID before
      // WriteFieldBegin, so no value carries over from the previous field.
      TField field = new TField();
      // A null string is left out entirely, and the reader then keeps its own default of null for
      // that property.
      if (StrUuid != null) {
        field.Name = "strUuid";
        field.Type = TType.String;
        field.ID = 1;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrUuid);
        oprot.WriteFieldEnd();
      }
      if (StrRealUuid != null) {
        field.Name = "strRealUuid";
        field.Type = TType.String;
        field.ID = 2;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrRealUuid);
        oprot.WriteFieldEnd();
      }
      if (StrVmName != null) {
        field.Name = "strVmName";
        field.Type = TType.String;
        field.ID = 3;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrVmName);
        oprot.WriteFieldEnd();
      }
      if (StrVCenterIP != null) {
        field.Name = "strVCenterIP";
        field.Type = TType.String;
        field.ID = 4;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrVCenterIP);
        oprot.WriteFieldEnd();
      }
      // IVCenterPort is an int and is always written. An instance whose port was never set sends
      // 0.
      field.Name = "iVCenterPort";
      field.Type = TType.I32;
      field.ID = 5;
      oprot.WriteFieldBegin(field);
      oprot.WriteI32(IVCenterPort);
      oprot.WriteFieldEnd();
      if (StrVCenterUserName != null) {
        field.Name = "strVCenterUserName";
        field.Type = TType.String;
        field.ID = 6;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrVCenterUserName);
        oprot.WriteFieldEnd();
      }
      if (StrVCenterPassword != null) {
        field.Name = "strVCenterPassword";
        field.Type = TType.String;
        field.ID = 7;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrVCenterPassword);
        oprot.WriteFieldEnd();
      }
      if (StrVHostIP != null) {
        field.Name = "strVHostIP";
        field.Type = TType.String;
        field.ID = 8;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrVHostIP);
        oprot.WriteFieldEnd();
      }
      // BIsHost and BackupMode are likewise sent unconditionally, so a default instance transmits
      // false and 0.
      field.Name = "bIsHost";
      field.Type = TType.Bool;
      field.ID = 9;
      oprot.WriteFieldBegin(field);
      oprot.WriteBool(BIsHost);
      oprot.WriteFieldEnd();
      field.Name = "backupMode";
      field.Type = TType.I32;
      field.ID = 10;
      oprot.WriteFieldBegin(field);
      oprot.WriteI32(BackupMode);
      oprot.WriteFieldEnd();
      if (StrBackupFolder != null) {
        field.Name = "strBackupFolder";
        field.Type = TType.String;
        field.ID = 11;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrBackupFolder);
        oprot.WriteFieldEnd();
      }
      if (StrMountPath != null) {
        field.Name = "strMountPath";
        field.Type = TType.String;
        field.ID = 12;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrMountPath);
        oprot.WriteFieldEnd();
      }
      // The point is written as a nested struct only when present. Its fields go through
      // BackupPointItem.Write between this field's begin and end markers.
      if (DependePoint != null) {
        field.Name = "dependePoint";
        field.Type = TType.Struct;
        field.ID = 13;
        oprot.WriteFieldBegin(field);
        DependePoint.Write(oprot);
        oprot.WriteFieldEnd();
      }
      if (VecDiskUuids != null) {
        field.Name = "vecDiskUuids";
        field.Type = TType.List;
        field.ID = 14;
        oprot.WriteFieldBegin(field);
        {
          // The header declares String elements and the current count before the values follow. An
          // empty list still writes a header with count 0, so the reader gets an empty list, not
          // null.
          oprot.WriteListBegin(new TList(TType.String, VecDiskUuids.Count));
          foreach (string _iter1 in VecDiskUuids)
          {
            oprot.WriteString(_iter1);
          }
          oprot.WriteListEnd();
        }
        oprot.WriteFieldEnd();
      }
      // Without the stop marker the reader would keep reading field headers past the end of this
      // struct.
      oprot.WriteFieldStop();
      oprot.WriteStructEnd();
    }
    finally
    {
      oprot.DecrementRecursionDepth();
    }
  }

  public override string ToString() {
    StringBuilder __sb = new StringBuilder("VMBackupMachineExecItem(");
    __sb.Append("StrUuid: ");
    __sb.Append(StrUuid);
    __sb.Append(", StrRealUuid: ");
    __sb.Append(StrRealUuid);
    __sb.Append(", StrVmName: ");
    __sb.Append(StrVmName);
    __sb.Append(", StrVCenterIP: ");
    __sb.Append(StrVCenterIP);
    __sb.Append(", IVCenterPort: ");
    __sb.Append(IVCenterPort);
    __sb.Append(", StrVCenterUserName: ");
    __sb.Append(StrVCenterUserName);
    __sb.Append(", StrVCenterPassword: ");
    __sb.Append(StrVCenterPassword);
    __sb.Append(", StrVHostIP: ");
    __sb.Append(StrVHostIP);
    __sb.Append(", BIsHost: ");
    __sb.Append(BIsHost);
    __sb.Append(", BackupMode: ");
    __sb.Append(BackupMode);
    __sb.Append(", StrBackupFolder: ");
    __sb.Append(StrBackupFolder);
    __sb.Append(", StrMountPath: ");
    __sb.Append(StrMountPath);
    __sb.Append(", DependePoint: ");
    // The nested point prints through its own ToString, or as <null> when absent.
    __sb.Append(DependePoint== null ? "<null>" : DependePoint.ToString());
    __sb.Append(", VecDiskUuids: ");
    // Disk identifiers are joined with ", " inside braces. For example, two identifiers a and b
    // print as {a, b}, and an empty list prints as {}.
    __sb.Append(VecDiskUuids == null ? "<null>" : "{" + string.Join(", ", VecDiskUuids) + "}");
    __sb.Append(")");
    return __sb.ToString();
  }

}
}
