/*
 * Describes the backup point a relocation starts from: a time string, an integer mode, a nested
 * TaskStorage, a folder string and a list of BackupPointItem entries, all serialized over a Thrift
 * protocol. Read loops over incoming fields until Stop, builds a fresh TaskStorage or list, and
 * lets each nested object read its own bytes from the same stream. Write does the reverse, calling
 * Write on the nested storage and on each list element in order. Null references are left off the
 * wire, while IBackupMode is always written.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Thrift;
using Thrift.Protocol;

namespace RPC.VM
{

/// <summary>
/// The backup point a relocation starts from.
/// </summary>
[Serializable]
public partial class VMRelocateMachineBackupPoint : TBase
{
  public string StrBackuptime { get; set; }
  /// <summary>
  /// This field is always serialized, so an unset mode travels as 0 and the receiver cannot tell it
  /// apart from an explicit 0.
  /// </summary>
  public int IBackupMode { get; set; }
  public RPC.TASK.TaskStorage BackupStorage { get; set; }
  public string StrBackupFolder { get; set; }
  public List<RPC.TASK.BackupPointItem> PointList { get; set; }

  public VMRelocateMachineBackupPoint() {
  }

  public void Read (TProtocol iprot)
  {
    iprot.IncrementRecursionDepth();
    try
    {
      TField field;
      iprot.ReadStructBegin();
      while (true)
      {
        field = iprot.ReadFieldBegin();
        if (field.Type == TType.Stop) { 
          break;
        }
        switch (field.ID)
        {
          case 1:
            if (field.Type == TType.String) {
              StrBackuptime = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 2:
            if (field.Type == TType.I32) {
              IBackupMode = iprot.ReadI32();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 3:
            if (field.Type == TType.Struct) {
              // A new TaskStorage replaces any earlier one before reading, so reading twice into
              // one object never merges storage data.
              BackupStorage = new RPC.TASK.TaskStorage();
              BackupStorage.Read(iprot);
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 4:
            if (field.Type == TType.String) {
              StrBackupFolder = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 5:
            if (field.Type == TType.List) {
              {
                // The list is created before its header is read, so a list field with count 0
                // yields an empty list rather than null. Because Write skips null lists, null and
                // empty stay distinct across a round trip.
                PointList = new List<RPC.TASK.BackupPointItem>();
                TList _list0 = iprot.ReadListBegin();
                // The element count comes from the list header; each element reads its own struct
                // from the stream in turn, and wire order is kept.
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
          default: 
            TProtocolUtil.Skip(iprot, field.Type);
            break;
        }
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
      TStruct struc = new TStruct("VMRelocateMachineBackupPoint");
      oprot.WriteStructBegin(struc);
      TField field = new TField();
      if (StrBackuptime != null) {
        field.Name = "strBackuptime";
        field.Type = TType.String;
        field.ID = 1;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrBackuptime);
        oprot.WriteFieldEnd();
      }
      field.Name = "iBackupMode";
      field.Type = TType.I32;
      field.ID = 2;
      oprot.WriteFieldBegin(field);
      oprot.WriteI32(IBackupMode);
      oprot.WriteFieldEnd();
      // The nested struct writes itself between this field's begin and end markers; a null storage
      // is omitted entirely rather than written empty.
      if (BackupStorage != null) {
        field.Name = "backupStorage";
        field.Type = TType.Struct;
        field.ID = 3;
        oprot.WriteFieldBegin(field);
        BackupStorage.Write(oprot);
        oprot.WriteFieldEnd();
      }
      if (StrBackupFolder != null) {
        field.Name = "strBackupFolder";
        field.Type = TType.String;
        field.ID = 4;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrBackupFolder);
        oprot.WriteFieldEnd();
      }
      if (PointList != null) {
        field.Name = "pointList";
        field.Type = TType.List;
        field.ID = 5;
        oprot.WriteFieldBegin(field);
        {
          // The header announces Struct elements and the current Count. Every element must be
          // non-null, because each one is asked to write itself.
          oprot.WriteListBegin(new TList(TType.Struct, PointList.Count));
          foreach (RPC.TASK.BackupPointItem _iter1 in PointList)
          {
            _iter1.Write(oprot);
          }
          oprot.WriteListEnd();
        }
        oprot.WriteFieldEnd();
      }
      oprot.WriteFieldStop();
      oprot.WriteStructEnd();
    }
    finally
    {
      oprot.DecrementRecursionDepth();
    }
  }

  public override string ToString() {
    StringBuilder __sb = new StringBuilder("VMRelocateMachineBackupPoint(");
    __sb.Append("StrBackuptime: ");
    __sb.Append(StrBackuptime);
    __sb.Append(", IBackupMode: ");
    __sb.Append(IBackupMode);
    __sb.Append(", BackupStorage: ");
    __sb.Append(BackupStorage== null ? "<null>" : BackupStorage.ToString());
    __sb.Append(", StrBackupFolder: ");
    __sb.Append(StrBackupFolder);
    __sb.Append(", PointList: ");
    // string.Join calls ToString on each item, so two items print as "{a, b}" and an empty list
    // prints as "{}", while a null list prints "<null>".
    __sb.Append(PointList == null ? "<null>" : "{" + string.Join(", ", PointList) + "}");
    __sb.Append(")");
    return __sb.ToString();
  }

}
}
