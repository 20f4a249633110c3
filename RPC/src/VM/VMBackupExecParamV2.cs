/*
 * Carries the same six backup-task fields with the same IDs and wire types as VMBackupExecParam,
 * serialized through a Thrift protocol. The struct name given in Write and the ToString prefix are
 * where the two differ. Write sends the long fields always and the reference fields only when
 * non-null, then a stop marker. Read consumes fields until that marker, assigning by ID and
 * skipping mismatched types and unknown IDs. Nested items, storage and options delegate to their
 * own Read and Write.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Thrift;
using Thrift.Protocol;

namespace RPC.VM
{

/// <summary>
/// Backup task parameters (mount-path backup).
/// </summary>
[Serializable]
public partial class VMBackupExecParamV2 : TBase
{
  /// <summary>
  /// Field 1; always serialized since a long cannot be null.
  /// </summary>
  public long IStartTime { get; set; }
  /// <summary>
  /// Field 2; null means the field is omitted on write, whereas an empty list is still sent with
  /// count 0.
  /// </summary>
  public List<VMBackupMachineExecItem> BackupVMs { get; set; }
  public RPC.TASK.TaskStorage BackupStorage { get; set; }
  public RPC.TASK.TaskOption BackupOptions { get; set; }
  public long IBackuptime { get; set; }
  public string StrBackuptime { get; set; }

  public VMBackupExecParamV2() {
  }

  /// <summary>
  /// Assigns properties as fields arrive; anything absent from the stream stays at its prior value.
  /// </summary>
  public void Read (TProtocol iprot)
  {
    // The finally block undoes this increment even if reading a nested struct fails.
    iprot.IncrementRecursionDepth();
    try
    {
      TField field;
      iprot.ReadStructBegin();
      while (true)
      {
        field = iprot.ReadFieldBegin();
        // Loop ends only on the stop marker.
        if (field.Type == TType.Stop) { 
          break;
        }
        switch (field.ID)
        {
          case 1:
            // Checking the wire type before reading means a type mismatch is skipped instead of
            // consuming the wrong number of bytes.
            if (field.Type == TType.I64) {
              IStartTime = iprot.ReadI64();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 2:
            if (field.Type == TType.List) {
              {
                // Each time field 2 is read, the previous list is discarded rather than appended
                // to.
                BackupVMs = new List<VMBackupMachineExecItem>();
                TList _list0 = iprot.ReadListBegin();
                // Iterates exactly the element count from the list header, each element reading a
                // full nested struct.
                for( int _i0 = 0; _i0 < _list0.Count; ++_i0)
                {
                  VMBackupMachineExecItem _elem0 = new VMBackupMachineExecItem();
                  _elem0.Read(iprot);
                  BackupVMs.Add(_elem0);
                }
                iprot.ReadListEnd();
              }
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 3:
            if (field.Type == TType.Struct) {
              BackupStorage = new RPC.TASK.TaskStorage();
              BackupStorage.Read(iprot);
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 4:
            if (field.Type == TType.Struct) {
              BackupOptions = new RPC.TASK.TaskOption();
              BackupOptions.Read(iprot);
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 5:
            if (field.Type == TType.I64) {
              IBackuptime = iprot.ReadI64();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 6:
            if (field.Type == TType.String) {
              StrBackuptime = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          // Skipping unrecognised IDs lets newer senders with extra fields still be read.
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
  /// Emits fields in ID order, omitting null references, and closes with a stop marker.
  /// </summary>
  public void Write(TProtocol oprot) {
    oprot.IncrementRecursionDepth();
    try
    {
      TStruct struc = new TStruct("VMBackupExecParamV2");
      oprot.WriteStructBegin(struc);
      // The single TField instance is overwritten for each field before it is written.
      TField field = new TField();
      field.Name = "iStartTime";
      field.Type = TType.I64;
      field.ID = 1;
      oprot.WriteFieldBegin(field);
      oprot.WriteI64(IStartTime);
      oprot.WriteFieldEnd();
      // A null list produces no field 2 at all on the wire.
      if (BackupVMs != null) {
        field.Name = "backupVMs";
        field.Type = TType.List;
        field.ID = 2;
        oprot.WriteFieldBegin(field);
        {
          // For three machines this writes a Struct-typed header with count 3, then three nested
          // structs.
          oprot.WriteListBegin(new TList(TType.Struct, BackupVMs.Count));
          foreach (VMBackupMachineExecItem _iter1 in BackupVMs)
          {
            _iter1.Write(oprot);
          }
          oprot.WriteListEnd();
        }
        oprot.WriteFieldEnd();
      }
      if (BackupStorage != null) {
        field.Name = "backupStorage";
        field.Type = TType.Struct;
        field.ID = 3;
        oprot.WriteFieldBegin(field);
        BackupStorage.Write(oprot);
        oprot.WriteFieldEnd();
      }
      if (BackupOptions != null) {
        field.Name = "backupOptions";
        field.Type = TType.Struct;
        field.ID = 4;
        oprot.WriteFieldBegin(field);
        BackupOptions.Write(oprot);
        oprot.WriteFieldEnd();
      }
      // Field 5 is always written, matching the treatment of field 1.
      field.Name = "iBackuptime";
      field.Type = TType.I64;
      field.ID = 5;
      oprot.WriteFieldBegin(field);
      oprot.WriteI64(IBackuptime);
      oprot.WriteFieldEnd();
      if (StrBackuptime != null) {
        field.Name = "strBackuptime";
        field.Type = TType.String;
        field.ID = 6;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrBackuptime);
        oprot.WriteFieldEnd();
      }
      // Marks the end of the struct so the reading loop can stop.
      oprot.WriteFieldStop();
      oprot.WriteStructEnd();
    }
    finally
    {
      oprot.DecrementRecursionDepth();
    }
  }

  /// <summary>
  /// Nulls for list, storage and options render as "&lt;null&gt;"; list entries appear
  /// comma-separated inside braces.
  /// </summary>
  public override string ToString() {
    StringBuilder __sb = new StringBuilder("VMBackupExecParamV2(");
    __sb.Append("IStartTime: ");
    __sb.Append(IStartTime);
    __sb.Append(", BackupVMs: ");
    __sb.Append(BackupVMs == null ? "<null>" : "{" + string.Join(", ", BackupVMs) + "}");
    __sb.Append(", BackupStorage: ");
    __sb.Append(BackupStorage== null ? "<null>" : BackupStorage.ToString());
    __sb.Append(", BackupOptions: ");
    __sb.Append(BackupOptions== null ? "<null>" : BackupOptions.ToString());
    __sb.Append(", IBackuptime: ");
    __sb.Append(IBackuptime);
    __sb.Append(", StrBackuptime: ");
    // When StrBackuptime is null nothing is appended, so the label is followed directly by the
    // closing parenthesis.
    __sb.Append(StrBackuptime);
    __sb.Append(")");
    return __sb.ToString();
  }

}
}
