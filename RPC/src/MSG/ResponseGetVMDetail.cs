/*
 * Pairs a reply header with the VM detail it describes, and serialises both as nested Thrift
 * structs: field 1 is the RpcHeader and field 2 the VMMachine. Read builds a fresh object for each
 * nested field and lets that object read its own fields. Write hands the protocol to each non-null
 * part in turn.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Thrift;
using Thrift.Protocol;

namespace RPC.MSG
{

/// <summary>
/// Reply to MsgGetVMDetailFromVHost.
/// </summary>
[Serializable]
public partial class ResponseGetVMDetail : TBase
{
  public RPC.CMN.RpcHeader Header { get; set; }
  public RPC.VM.VMMachine VmDetail { get; set; }

  public ResponseGetVMDetail() {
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
            // Each nested Read raises the recursion depth again, so nesting is bounded by the
            // protocol's limit. A field that appears twice replaces the earlier object.
            if (field.Type == TType.Struct) {
              Header = new RPC.CMN.RpcHeader();
              Header.Read(iprot);
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 2:
            if (field.Type == TType.Struct) {
              VmDetail = new RPC.VM.VMMachine();
              VmDetail.Read(iprot);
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
      TStruct struc = new TStruct("ResponseGetVMDetail");
      oprot.WriteStructBegin(struc);
      TField field = new TField();
      // A null Header or VmDetail is omitted from the stream. On the reading side it then stays
      // null, which ToString shows as <null>.
      if (Header != null) {
        field.Name = "header";
        field.Type = TType.Struct;
        field.ID = 1;
        oprot.WriteFieldBegin(field);
        Header.Write(oprot);
        oprot.WriteFieldEnd();
      }
      if (VmDetail != null) {
        field.Name = "vmDetail";
        field.Type = TType.Struct;
        field.ID = 2;
        oprot.WriteFieldBegin(field);
        VmDetail.Write(oprot);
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

  /// <summary>
  /// Nested parts print through their own ToString, so the header appears as RpcHeader(IError: ...,
  /// StrDescribe: ...).
  /// </summary>
  public override string ToString() {
    StringBuilder __sb = new StringBuilder("ResponseGetVMDetail(");
    __sb.Append("Header: ");
    __sb.Append(Header== null ? "<null>" : Header.ToString());
    __sb.Append(", VmDetail: ");
    __sb.Append(VmDetail== null ? "<null>" : VmDetail.ToString());
    __sb.Append(")");
    return __sb.ToString();
  }

}
}
