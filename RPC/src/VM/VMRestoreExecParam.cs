/*
 * Holds a restore task's start time and the list of VMs to restore, each a
 * VMRestoreMachineExecItem, and moves them over a Thrift protocol. Read fills the list by creating
 * one item per announced element and letting that item read itself, so the nested reads share this
 * stream. Write always emits the start time and emits the list only when it is non-null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Thrift;
using Thrift.Protocol;

namespace RPC.VM
{

/// <summary>
/// Restore task parameters.
/// </summary>
[Serializable]
public partial class VMRestoreExecParam : TBase
{
  /// <summary>
  /// A 64-bit value with no unit or range check here; on a new object, a message without field 1
  /// leaves it at 0 after Read.
  /// </summary>
  public long IStartTime { get; set; }
  public List<VMRestoreMachineExecItem> ListVMs { get; set; }

  public VMRestoreExecParam() {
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
            if (field.Type == TType.I64) {
              IStartTime = iprot.ReadI64();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 2:
            if (field.Type == TType.List) {
              {
                // A received list replaces any existing one, and an announced count of 0 gives an
                // empty list, not null.
                ListVMs = new List<VMRestoreMachineExecItem>();
                TList _list0 = iprot.ReadListBegin();
                for( int _i0 = 0; _i0 < _list0.Count; ++_i0)
                {
                  VMRestoreMachineExecItem _elem0 = new VMRestoreMachineExecItem();
                  _elem0.Read(iprot);
                  ListVMs.Add(_elem0);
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
      TStruct struc = new TStruct("VMRestoreExecParam");
      oprot.WriteStructBegin(struc);
      TField field = new TField();
      field.Name = "iStartTime";
      field.Type = TType.I64;
      field.ID = 1;
      oprot.WriteFieldBegin(field);
      oprot.WriteI64(IStartTime);
      oprot.WriteFieldEnd();
      if (ListVMs != null) {
        field.Name = "listVMs";
        field.Type = TType.List;
        field.ID = 2;
        oprot.WriteFieldBegin(field);
        {
          // Each item must be non-null, since Write is called on every element; the count in the
          // header is ListVMs.Count at this moment.
          oprot.WriteListBegin(new TList(TType.Struct, ListVMs.Count));
          foreach (VMRestoreMachineExecItem _iter1 in ListVMs)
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
    StringBuilder __sb = new StringBuilder("VMRestoreExecParam(");
    __sb.Append("IStartTime: ");
    __sb.Append(IStartTime);
    __sb.Append(", ListVMs: ");
    // Items print through their own ToString, joined with ", " inside braces, so an empty list
    // prints as "{}".
    __sb.Append(ListVMs == null ? "<null>" : "{" + string.Join(", ", ListVMs) + "}");
    __sb.Append(")");
    return __sb.ToString();
  }

}
}
