/*
 * Carries a host address, port and login plus the UUID of one VM, so the receiver can fetch that
 * VM's detail, which comes back as ResponseGetVMDetail. Write emits the five values as Thrift
 * fields 1 to 5. Read decodes them by field ID and wire type until the stop marker and skips
 * anything else. Fields 1 to 4 use the same IDs and types as MsgAddVCenter.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Thrift;
using Thrift.Protocol;

namespace RPC.MSG
{

/// <summary>
/// Ask one VM's detail from a host.
/// </summary>
[Serializable]
public partial class MsgGetVMDetailFromVHost : TBase
{
  public string StrIP { get; set; }
  public int IPort { get; set; }
  public string StrUserName { get; set; }
  public string StrPassword { get; set; }
  public string StrUuidVM { get; set; }

  public MsgGetVMDetailFromVHost() {
  }

  /// <summary>
  /// Any field missing from the stream keeps its current value. On a fresh object that means IPort
  /// 0 and null strings, including a null StrUuidVM when the sender left it out.
  /// </summary>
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
              StrIP = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 2:
            if (field.Type == TType.I32) {
              IPort = iprot.ReadI32();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 3:
            if (field.Type == TType.String) {
              StrUserName = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 4:
            if (field.Type == TType.String) {
              StrPassword = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          // If field 5 arrives with a non-string type, it is skipped and StrUuidVM stays unset
          // instead of the read failing.
          case 5:
            if (field.Type == TType.String) {
              StrUuidVM = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          default: 
            TProtocolUtil.Skip(iprot, field.Type);
            break;
        }
        // ReadFieldEnd also runs for skipped fields, which keeps the protocol positioned at the
        // next field header.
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
      TStruct struc = new TStruct("MsgGetVMDetailFromVHost");
      oprot.WriteStructBegin(struc);
      TField field = new TField();
      if (StrIP != null) {
        field.Name = "strIP";
        field.Type = TType.String;
        field.ID = 1;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrIP);
        oprot.WriteFieldEnd();
      }
      field.Name = "iPort";
      field.Type = TType.I32;
      field.ID = 2;
      oprot.WriteFieldBegin(field);
      oprot.WriteI32(IPort);
      oprot.WriteFieldEnd();
      if (StrUserName != null) {
        field.Name = "strUserName";
        field.Type = TType.String;
        field.ID = 3;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrUserName);
        oprot.WriteFieldEnd();
      }
      if (StrPassword != null) {
        field.Name = "strPassword";
        field.Type = TType.String;
        field.ID = 4;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrPassword);
        oprot.WriteFieldEnd();
      }
      // A null StrUuidVM is simply not written, so the reader cannot tell it apart from a sender
      // that never had field 5.
      if (StrUuidVM != null) {
        field.Name = "strUuidVM";
        field.Type = TType.String;
        field.ID = 5;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrUuidVM);
        oprot.WriteFieldEnd();
      }
      // The stop marker ends the field list and Read's loop breaks on it, so it must come after
      // every field.
      oprot.WriteFieldStop();
      oprot.WriteStructEnd();
    }
    finally
    {
      oprot.DecrementRecursionDepth();
    }
  }

  public override string ToString() {
    StringBuilder __sb = new StringBuilder("MsgGetVMDetailFromVHost(");
    __sb.Append("StrIP: ");
    __sb.Append(StrIP);
    __sb.Append(", IPort: ");
    __sb.Append(IPort);
    __sb.Append(", StrUserName: ");
    __sb.Append(StrUserName);
    __sb.Append(", StrPassword: ");
    __sb.Append(StrPassword);
    __sb.Append(", StrUuidVM: ");
    __sb.Append(StrUuidVM);
    __sb.Append(")");
    return __sb.ToString();
  }

}
}
