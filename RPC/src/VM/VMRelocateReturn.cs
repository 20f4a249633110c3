/*
 * Carries the reply to a relocation request: an RpcHeader struct and a VM name string, read from
 * and written to a Thrift protocol. Both members are references, so Write emits only the ones that
 * are non-null, and Read on a new object leaves any missing one null. Unknown or mistyped fields
 * are skipped so the stream stays aligned.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Thrift;
using Thrift.Protocol;

namespace RPC.VM
{

/// <summary>
/// Reply to RelocateVMachine.
/// </summary>
[Serializable]
public partial class VMRelocateReturn : TBase
{
  public RPC.CMN.RpcHeader Header { get; set; }
  public string StrVMName { get; set; }

  public VMRelocateReturn() {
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
            if (field.Type == TType.Struct) {
              // The header is a nested struct that reads its own fields from the same protocol,
              // inside the depth raised above.
              Header = new RPC.CMN.RpcHeader();
              Header.Read(iprot);
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 2:
            if (field.Type == TType.String) {
              StrVMName = iprot.ReadString();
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
      TStruct struc = new TStruct("VMRelocateReturn");
      oprot.WriteStructBegin(struc);
      TField field = new TField();
      // With both members null, the output holds only the struct markers and the Stop field, which
      // reads back as an empty reply.
      if (Header != null) {
        field.Name = "header";
        field.Type = TType.Struct;
        field.ID = 1;
        oprot.WriteFieldBegin(field);
        Header.Write(oprot);
        oprot.WriteFieldEnd();
      }
      if (StrVMName != null) {
        field.Name = "strVMName";
        field.Type = TType.String;
        field.ID = 2;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrVMName);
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
    StringBuilder __sb = new StringBuilder("VMRelocateReturn(");
    __sb.Append("Header: ");
    // The header prints through its own ToString, or as "<null>" when absent; a null name prints
    // as nothing.
    __sb.Append(Header== null ? "<null>" : Header.ToString());
    __sb.Append(", StrVMName: ");
    __sb.Append(StrVMName);
    __sb.Append(")");
    return __sb.ToString();
  }

}
}
