/*
 * Holds one host datastore's name, path and two 64-bit sizes, and moves them to and from a Thrift
 * protocol stream. Read takes fields by ID until the Stop marker, in whatever order they arrive,
 * and skips any field whose ID is unknown or whose type does not match. Write emits the two
 * strings only when they are non-null but always emits both sizes, so a zero size still goes on
 * the wire. ToString builds a one-line dump for logs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Thrift;
using Thrift.Protocol;

namespace RPC.VM
{

/// <summary>
/// One datastore of a host.
/// </summary>
[Serializable]
public partial class VMHostStroage : TBase
{
  public string StrName { get; set; }
  public string StrPath { get; set; }
  /// <summary>
  /// Both sizes are plain longs with no unit or range check here; on a new object, a message
  /// without field 3 or 4 leaves the value at 0 after Read.
  /// </summary>
  public long LlSizeTotal { get; set; }
  public long LlSizeUsed { get; set; }

  public VMHostStroage() {
  }

  public void Read (TProtocol iprot)
  {
    // The depth counter is raised before any reading and lowered in the finally block, so an
    // exception partway through the struct still restores it.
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
              StrName = iprot.ReadString();
            } else { 
              // Skipping consumes the mismatched value so that the next ReadFieldBegin starts at
              // the following field; StrName keeps its previous value.
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 2:
            if (field.Type == TType.String) {
              StrPath = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 3:
            if (field.Type == TType.I64) {
              LlSizeTotal = iprot.ReadI64();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 4:
            if (field.Type == TType.I64) {
              LlSizeUsed = iprot.ReadI64();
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
      TStruct struc = new TStruct("VMHostStroage");
      oprot.WriteStructBegin(struc);
      TField field = new TField();
      if (StrName != null) {
        field.Name = "strName";
        field.Type = TType.String;
        field.ID = 1;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrName);
        oprot.WriteFieldEnd();
      }
      if (StrPath != null) {
        field.Name = "strPath";
        field.Type = TType.String;
        field.ID = 2;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrPath);
        oprot.WriteFieldEnd();
      }
      field.Name = "llSizeTotal";
      field.Type = TType.I64;
      field.ID = 3;
      oprot.WriteFieldBegin(field);
      oprot.WriteI64(LlSizeTotal);
      oprot.WriteFieldEnd();
      field.Name = "llSizeUsed";
      field.Type = TType.I64;
      field.ID = 4;
      oprot.WriteFieldBegin(field);
      oprot.WriteI64(LlSizeUsed);
      oprot.WriteFieldEnd();
      oprot.WriteFieldStop();
      oprot.WriteStructEnd();
    }
    finally
    {
      oprot.DecrementRecursionDepth();
    }
  }

  public override string ToString() {
    // For example, name "ds1", a null path, total 100 and used 40 give "VMHostStroage(StrName:
    // ds1, StrPath: , LlSizeTotal: 100, LlSizeUsed: 40)", since appending a null string adds
    // nothing.
    StringBuilder __sb = new StringBuilder("VMHostStroage(");
    __sb.Append("StrName: ");
    __sb.Append(StrName);
    __sb.Append(", StrPath: ");
    __sb.Append(StrPath);
    __sb.Append(", LlSizeTotal: ");
    __sb.Append(LlSizeTotal);
    __sb.Append(", LlSizeUsed: ");
    __sb.Append(LlSizeUsed);
    __sb.Append(")");
    return __sb.ToString();
  }

}
}
