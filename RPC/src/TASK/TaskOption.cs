/*
 * Carries a task's compression level, storage and transport options and a filter string as Thrift
 * fields 1 to 4. Write always emits the three ints and emits StrFilter only when it is non-null.
 * Read decodes by field ID and wire type until the stop marker and skips the rest.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Thrift;
using Thrift.Protocol;

namespace RPC.TASK
{

/// <summary>
/// Backup options.
/// </summary>
[Serializable]
public partial class TaskOption : TBase
{
  /// <summary>
  /// The three int options are plain numbers on the wire. Nothing here limits their range, so the
  /// receiver gets whatever value was set.
  /// </summary>
  public int ICompressLevel { get; set; }
  /// <summary>
  /// The property and its field name keep the spelling Stroage. Read matches on ID 2, so renaming
  /// either does not change decoding, but changing the ID would.
  /// </summary>
  public int IOptionsStroage { get; set; }
  public int IOptionsTransport { get; set; }
  public string StrFilter { get; set; }

  public TaskOption() {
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
            if (field.Type == TType.I32) {
              ICompressLevel = iprot.ReadI32();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 2:
            if (field.Type == TType.I32) {
              IOptionsStroage = iprot.ReadI32();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 3:
            if (field.Type == TType.I32) {
              IOptionsTransport = iprot.ReadI32();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          // A missing or mistyped filter leaves StrFilter null on a new object, which differs from
          // an empty filter string that was actually sent.
          case 4:
            if (field.Type == TType.String) {
              StrFilter = iprot.ReadString();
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
      TStruct struc = new TStruct("TaskOption");
      oprot.WriteStructBegin(struc);
      TField field = new TField();
      field.Name = "iCompressLevel";
      field.Type = TType.I32;
      field.ID = 1;
      oprot.WriteFieldBegin(field);
      oprot.WriteI32(ICompressLevel);
      oprot.WriteFieldEnd();
      field.Name = "iOptionsStroage";
      field.Type = TType.I32;
      field.ID = 2;
      oprot.WriteFieldBegin(field);
      oprot.WriteI32(IOptionsStroage);
      oprot.WriteFieldEnd();
      field.Name = "iOptionsTransport";
      field.Type = TType.I32;
      field.ID = 3;
      oprot.WriteFieldBegin(field);
      oprot.WriteI32(IOptionsTransport);
      oprot.WriteFieldEnd();
      // Writing StrFilter only when non-null keeps null and empty apart across the connection:
      // null is absent from the stream, while an empty filter is sent as an empty string.
      if (StrFilter != null) {
        field.Name = "strFilter";
        field.Type = TType.String;
        field.ID = 4;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrFilter);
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
    StringBuilder __sb = new StringBuilder("TaskOption(");
    __sb.Append("ICompressLevel: ");
    __sb.Append(ICompressLevel);
    __sb.Append(", IOptionsStroage: ");
    __sb.Append(IOptionsStroage);
    __sb.Append(", IOptionsTransport: ");
    __sb.Append(IOptionsTransport);
    __sb.Append(", StrFilter: ");
    __sb.Append(StrFilter);
    __sb.Append(")");
    return __sb.ToString();
  }

}
}
