/*
 * Moves one virtual machine's backup detail across a Thrift protocol: an identifier, a name, a
 * numeric data format and a list of disk records. Read takes fields by numeric ID until the stop
 * marker, and Write emits them in ID order 1 to 4, so any non-null value one side writes is
 * restored by the other side's Read. The two methods share only the four properties, and each disk
 * is handed to VMDisk's own Read or Write.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Thrift;
using Thrift.Protocol;

namespace RPC.VM
{

/// <summary>
/// What a backup of one VM holds, sent back by SetTaskItemBackupDetail.
/// </summary>
[Serializable]
public partial class VMBackupMachineDetail : TBase
{
  public string StrUuid { get; set; }
  public string StrName { get; set; }
  public int IDataFormat { get; set; }
  public List<VMDisk> ListDisks { get; set; }

  public VMBackupMachineDetail() {
  }

  public void Read (TProtocol iprot)
  {
    // Depth goes up before anything is read and comes down in the finally block, so the count
    // stays balanced even when a malformed stream makes a read throw.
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
        // Fields may arrive in any order. A repeated ID overwrites the earlier value, and an
        // unknown ID is skipped, so a sender with extra fields still parses.
        switch (field.ID)
        {
          case 1:
            if (field.Type == TType.String) {
              StrUuid = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 2:
            if (field.Type == TType.String) {
              StrName = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 3:
            if (field.Type == TType.I32) {
              IDataFormat = iprot.ReadI32();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 4:
            if (field.Type == TType.List) {
              {
                // The list is built anew each time field 4 appears. A count of zero or below gives
                // an empty list because the loop body never runs.
                ListDisks = new List<VMDisk>();
                TList _list0 = iprot.ReadListBegin();
                for( int _i0 = 0; _i0 < _list0.Count; ++_i0)
                {
                  VMDisk _elem0 = new VMDisk();
                  _elem0.Read(iprot);
                  ListDisks.Add(_elem0);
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
      TStruct struc = new TStruct("VMBackupMachineDetail");
      oprot.WriteStructBegin(struc);
      TField field = new TField();
      if (StrUuid != null) {
        field.Name = "strUuid";
        field.Type = TType.String;
        field.ID = 1;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrUuid);
        oprot.WriteFieldEnd();
      }
      if (StrName != null) {
        field.Name = "strName";
        field.Type = TType.String;
        field.ID = 2;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrName);
        oprot.WriteFieldEnd();
      }
      // IDataFormat is a value type, so it is always written, even if never set. An untouched
      // instance sends field 3 as 0, which the reader cannot tell apart from an explicit 0.
      field.Name = "iDataFormat";
      field.Type = TType.I32;
      field.ID = 3;
      oprot.WriteFieldBegin(field);
      oprot.WriteI32(IDataFormat);
      oprot.WriteFieldEnd();
      if (ListDisks != null) {
        field.Name = "listDisks";
        field.Type = TType.List;
        field.ID = 4;
        oprot.WriteFieldBegin(field);
        {
          oprot.WriteListBegin(new TList(TType.Struct, ListDisks.Count));
          foreach (VMDisk _iter1 in ListDisks)
          {
            _iter1.Write(oprot);
          }
          oprot.WriteListEnd();
        }
        oprot.WriteFieldEnd();
      }
      // This marker is what ends the reader's field loop.
      oprot.WriteFieldStop();
      oprot.WriteStructEnd();
    }
    finally
    {
      oprot.DecrementRecursionDepth();
    }
  }

  public override string ToString() {
    StringBuilder __sb = new StringBuilder("VMBackupMachineDetail(");
    __sb.Append("StrUuid: ");
    __sb.Append(StrUuid);
    __sb.Append(", StrName: ");
    __sb.Append(StrName);
    __sb.Append(", IDataFormat: ");
    __sb.Append(IDataFormat);
    __sb.Append(", ListDisks: ");
    // A null list prints as <null> and an empty one as {}, so the two stay distinguishable. Null
    // strings above print as nothing.
    __sb.Append(ListDisks == null ? "<null>" : "{" + string.Join(", ", ListDisks) + "}");
    __sb.Append(")");
    return __sb.ToString();
  }

}
}
