/*
 * Describes one backup point as five Thrift fields: a 64-bit Id and IBackupTime, a text
 * StrBackupTime, an int IBackupMode and the point's StrPath. Write sends them as fields 1 to 5,
 * and Read takes them back by field ID and wire type, skipping anything it does not recognise. A
 * numeric time and a text time travel side by side, and the code does not check that they agree.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Thrift;
using Thrift.Protocol;

namespace RPC.TASK
{

/// <summary>
/// One backup point of a chain.
/// </summary>
[Serializable]
public partial class BackupPointItem : TBase
{
  public long Id { get; set; }
  public long IBackupTime { get; set; }
  public string StrBackupTime { get; set; }
  public int IBackupMode { get; set; }
  public string StrPath { get; set; }

  public BackupPointItem() {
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
          // Id and IBackupTime are read only when tagged I64. A sender that writes them as I32 has
          // them skipped, which leaves the properties at their prior value, 0 on a new object.
          case 1:
            if (field.Type == TType.I64) {
              Id = iprot.ReadI64();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 2:
            if (field.Type == TType.I64) {
              IBackupTime = iprot.ReadI64();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 3:
            if (field.Type == TType.String) {
              StrBackupTime = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          // IBackupMode is a plain int on the wire, so any value is accepted as it stands,
          // including one that no enum names.
          case 4:
            if (field.Type == TType.I32) {
              IBackupMode = iprot.ReadI32();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 5:
            if (field.Type == TType.String) {
              StrPath = iprot.ReadString();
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
  /// The three numeric fields are always written, so a missing Id or time cannot be expressed and
  /// arrives as 0. Only the two strings can be absent.
  /// </summary>
  public void Write(TProtocol oprot) {
    oprot.IncrementRecursionDepth();
    try
    {
      TStruct struc = new TStruct("BackupPointItem");
      oprot.WriteStructBegin(struc);
      TField field = new TField();
      field.Name = "id";
      field.Type = TType.I64;
      field.ID = 1;
      oprot.WriteFieldBegin(field);
      oprot.WriteI64(Id);
      oprot.WriteFieldEnd();
      field.Name = "iBackupTime";
      field.Type = TType.I64;
      field.ID = 2;
      oprot.WriteFieldBegin(field);
      oprot.WriteI64(IBackupTime);
      oprot.WriteFieldEnd();
      if (StrBackupTime != null) {
        field.Name = "strBackupTime";
        field.Type = TType.String;
        field.ID = 3;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrBackupTime);
        oprot.WriteFieldEnd();
      }
      field.Name = "iBackupMode";
      field.Type = TType.I32;
      field.ID = 4;
      oprot.WriteFieldBegin(field);
      oprot.WriteI32(IBackupMode);
      oprot.WriteFieldEnd();
      if (StrPath != null) {
        field.Name = "strPath";
        field.Type = TType.String;
        field.ID = 5;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrPath);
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
  /// Null strings print as empty text, since StringBuilder.Append adds nothing for a null string.
  /// </summary>
  public override string ToString() {
    StringBuilder __sb = new StringBuilder("BackupPointItem(");
    __sb.Append("Id: ");
    __sb.Append(Id);
    __sb.Append(", IBackupTime: ");
    __sb.Append(IBackupTime);
    __sb.Append(", StrBackupTime: ");
    __sb.Append(StrBackupTime);
    __sb.Append(", IBackupMode: ");
    __sb.Append(IBackupMode);
    __sb.Append(", StrPath: ");
    __sb.Append(StrPath);
    __sb.Append(")");
    return __sb.ToString();
  }

}
}
