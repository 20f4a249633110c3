/*
 * Carries a reply's error code and its description across a Thrift connection. Write puts IError
 * as field 1 and StrDescribe as field 2. Read walks the incoming fields by ID until the stop
 * marker and fills whichever of the two it recognises. ResponseGetVMDetail embeds it as a nested
 * struct.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Thrift;
using Thrift.Protocol;

namespace RPC.CMN
{

/// <summary>
/// Common reply header: error code and its text.
/// </summary>
[Serializable]
public partial class RpcHeader : TBase
{
  public int IError { get; set; }
  public string StrDescribe { get; set; }

  public RpcHeader() {
  }

  /// <summary>
  /// Fields may arrive in any order or not at all. A missing field is not reset, so on a new object
  /// IError stays 0 and StrDescribe stays null.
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
        // A known ID with an unexpected wire type is skipped rather than read, exactly like an
        // unknown ID, so a peer with a changed field type does not break decoding.
        switch (field.ID)
        {
          case 1:
            if (field.Type == TType.I32) {
              IError = iprot.ReadI32();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 2:
            if (field.Type == TType.String) {
              StrDescribe = iprot.ReadString();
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
      TStruct struc = new TStruct("RpcHeader");
      oprot.WriteStructBegin(struc);
      TField field = new TField();
      field.Name = "iError";
      field.Type = TType.I32;
      field.ID = 1;
      oprot.WriteFieldBegin(field);
      oprot.WriteI32(IError);
      oprot.WriteFieldEnd();
      // A null StrDescribe is left off the wire and reads back as null. IError is always written,
      // so 0 arrives as 0.
      if (StrDescribe != null) {
        field.Name = "strDescribe";
        field.Type = TType.String;
        field.ID = 2;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrDescribe);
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
    StringBuilder __sb = new StringBuilder("RpcHeader(");
    __sb.Append("IError: ");
    __sb.Append(IError);
    __sb.Append(", StrDescribe: ");
    __sb.Append(StrDescribe);
    __sb.Append(")");
    return __sb.ToString();
  }

}
}
