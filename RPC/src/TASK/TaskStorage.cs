/*
 * Holds a task's storage location, user name, password and target type, and converts them to and
 * from a Thrift struct. Write emits the three strings as fields 1 to 3 only when they are
 * non-null, and always emits field 4 as a 32-bit integer. Read accepts the fields in any order,
 * matching each by ID and wire type, so whatever Write produced comes back into the same
 * properties. Fields that are absent on the wire keep whatever value the object already had.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Thrift;
using Thrift.Protocol;

namespace RPC.TASK
{

/// <summary>
/// Where a task reads or writes its backup data.
/// </summary>
[Serializable]
public partial class TaskStorage : TBase
{
  public string StrUriPath { get; set; }
  public string StrUserName { get; set; }
  public string StrPassword { get; set; }
  public int ITargetType { get; set; }

  public TaskStorage() {
  }

  /// <summary>
  /// Nothing is reset before reading, so a field missing from the input keeps its current value. A
  /// known ID with the wrong wire type is skipped, and so is an unknown ID, so peers with more or
  /// fewer fields still decode. For example, field 4 sent as a string leaves ITargetType unchanged.
  /// </summary>
  public void Read (TProtocol iprot)
  {
    // Paired with the decrement in the finally block, so the protocol's nesting count stays
    // balanced even when a read throws partway through.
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
              StrUriPath = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 2:
            if (field.Type == TType.String) {
              StrUserName = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 3:
            if (field.Type == TType.String) {
              StrPassword = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 4:
            if (field.Type == TType.I32) {
              ITargetType = iprot.ReadI32();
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

  /// <summary>
  /// A null string is left out rather than written as empty, so the reader sees the field as absent
  /// and keeps its own default.
  /// </summary>
  public void Write(TProtocol oprot) {
    oprot.IncrementRecursionDepth();
    try
    {
      TStruct struc = new TStruct("TaskStorage");
      oprot.WriteStructBegin(struc);
      TField field = new TField();
      if (StrUriPath != null) {
        field.Name = "strUriPath";
        field.Type = TType.String;
        field.ID = 1;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrUriPath);
        oprot.WriteFieldEnd();
      }
      if (StrUserName != null) {
        field.Name = "strUserName";
        field.Type = TType.String;
        field.ID = 2;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrUserName);
        oprot.WriteFieldEnd();
      }
      if (StrPassword != null) {
        field.Name = "strPassword";
        field.Type = TType.String;
        field.ID = 3;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrPassword);
        oprot.WriteFieldEnd();
      }
      // ITargetType cannot be null, so it is always written, 0 included.
      field.Name = "iTargetType";
      field.Type = TType.I32;
      field.ID = 4;
      oprot.WriteFieldBegin(field);
      oprot.WriteI32(ITargetType);
      oprot.WriteFieldEnd();
      oprot.WriteFieldStop();
      oprot.WriteStructEnd();
    }
    finally
    {
      oprot.DecrementRecursionDepth();
    }
  }

  /// <summary>
  /// Lists all four properties in declaration order. A null string appends nothing, so a null path
  /// and an empty path print the same.
  /// </summary>
  public override string ToString() {
    StringBuilder __sb = new StringBuilder("TaskStorage(");
    __sb.Append("StrUriPath: ");
    __sb.Append(StrUriPath);
    __sb.Append(", StrUserName: ");
    __sb.Append(StrUserName);
    __sb.Append(", StrPassword: ");
    __sb.Append(StrPassword);
    __sb.Append(", ITargetType: ");
    __sb.Append(ITargetType);
    __sb.Append(")");
    return __sb.ToString();
  }

}
}
