/*
 * Carries one relocation work item between processes as a Thrift struct: a backup point, an id,
 * source and target connection details, machine identity and names, target sizing, and a network
 * adapter. Every property setter records presence in the shared __isset flags. Write sends only
 * the fields whose flag is set, and for strings and nested structs only when the value is also
 * non-null. Read walks incoming field headers by ID and assigns through the same setters, so the
 * flags of a read instance reflect what arrived. ToString lists fields under the same conditions
 * Write uses.
 */
using System;
using System.Text;
using Thrift;
using Thrift.Collections;
using Thrift.Protocol;
using Thrift.Transport;

namespace RPC.VM
{
  /// <summary>
  /// Every field is optional on the wire, and presence is tracked in __isset rather than by
  /// nullness alone. So a value-type field assigned 0 or false is still sent, while one never
  /// assigned is not.
  /// </summary>
  [Serializable]
  public class VMRelocateMachineExecItem : TBase
  {
    /// <summary>
    /// Field ID 1. Read replaces it with a fresh instance each time field 1 arrives as a struct,
    /// and never fills an existing object.
    /// </summary>
    private VMRelocateMachineBackupPoint _backupPoint;
    /// <summary>
    /// Field ID 2, sent as I32 whenever its flag is set, including when the value is 0.
    /// </summary>
    private int _id;
    /// <summary>
    /// Field ID 3, held and sent as a 32-bit integer. Read accepts field 3 only as I32, so a Bool
    /// value under that ID is skipped and this field is left unchanged.
    /// </summary>
    private int _bIsSrcVHost;
    private bool _bIsSrcPowerOff;
    /// <summary>
    /// Source-side strings use field IDs 5 and 7 to 12, with the port at 6. Each string is written
    /// only when it is both non-null and flagged.
    /// </summary>
    private string _strSrcVCenterIP;
    private int _iSrcVCenterPort;
    private string _strSrcVCenterUserName;
    private string _strSrcVCenterPassword;
    private string _strSrcVHostIP;
    private string _strSrcRealUuid;
    private string _strSrcUuid;
    private string _strSrcName;
    private bool _bIsTargetVHost;
    private bool _bIsTargetPowerOn;
    /// <summary>
    /// Target-side connection fields use IDs 15 to 19 in the same layout as the source block, with
    /// the port at 16.
    /// </summary>
    private string _strTargetVCenterIP;
    private int _iTargetVCenterPort;
    private string _strTargetVCenterUserName;
    private string _strTargetVCenterPassword;
    private string _strTargetVHostIP;
    private string _strTargetName;
    private string _strTargetStorage;
    /// <summary>
    /// Field 22, the only 64-bit integer here. Read accepts it only as I64, so a sender that uses
    /// I32 for it has the value skipped.
    /// </summary>
    private long _iTargetMemorySize;
    private int _iTargetCpus;
    private int _iTargetCpuCores;
    /// <summary>
    /// Field ID 25, handled like the backup point: replaced by a new object on read, and written
    /// only when non-null and flagged.
    /// </summary>
    private VMNetworkAdapter _vTargetNetAdapter;
    /// <summary>
    /// Presence flags, one per field. They are public and mutable, so a caller can clear a flag to
    /// drop a field from Write and ToString without touching the stored value.
    /// </summary>
    public Isset __isset;
    /// <summary>
    /// All flags default to false, so a new item writes a struct holding only the Stop marker until
    /// properties are assigned.
    /// </summary>
    [Serializable]
    public struct Isset {
      public bool backupPoint;
      public bool id;
      public bool bIsSrcVHost;
      public bool bIsSrcPowerOff;
      public bool strSrcVCenterIP;
      public bool iSrcVCenterPort;
      public bool strSrcVCenterUserName;
      public bool strSrcVCenterPassword;
      public bool strSrcVHostIP;
      public bool strSrcRealUuid;
      public bool strSrcUuid;
      public bool strSrcName;
      public bool bIsTargetVHost;
      public bool bIsTargetPowerOn;
      public bool strTargetVCenterIP;
      public bool iTargetVCenterPort;
      public bool strTargetVCenterUserName;
      public bool strTargetVCenterPassword;
      public bool strTargetVHostIP;
      public bool strTargetName;
      public bool strTargetStorage;
      public bool iTargetMemorySize;
      public bool iTargetCpus;
      public bool iTargetCpuCores;
      public bool vTargetNetAdapter;
    }

    /// <summary>
    /// Leaves every field at its default and every flag false. No field is required, and Read does
    /// not check that any particular field arrived.
    /// </summary>
    public VMRelocateMachineExecItem() {
    }

    /// <summary>
    /// Each getter returns the stored field as is. Each setter marks the matching __isset flag
    /// before storing, so assigning null, 0 or false still counts as set.
    /// </summary>
    public VMRelocateMachineBackupPoint BackupPoint
    {
      get
      {
        return _backupPoint;
      }
      set
      {
        // The flag stays true if null is assigned later. Write still omits the field in that case
        // because it also checks for null.
        __isset.backupPoint = true;
        this._backupPoint = value;
      }
    }

    public int Id
    {
      get
      {
        return _id;
      }
      set
      {
        __isset.id = true;
        this._id = value;
      }
    }

    /// <summary>
    /// Read assigns through these properties rather than the backing fields, which is what turns on
    /// the flag for every value received.
    /// </summary>
    public int BIsSrcVHost
    {
      get
      {
        return _bIsSrcVHost;
      }
      set
      {
        __isset.bIsSrcVHost = true;
        this._bIsSrcVHost = value;
      }
    }

    public bool BIsSrcPowerOff
    {
      get
      {
        return _bIsSrcPowerOff;
      }
      set
      {
        __isset.bIsSrcPowerOff = true;
        this._bIsSrcPowerOff = value;
      }
    }

    public string StrSrcVCenterIP
    {
      get
      {
        return _strSrcVCenterIP;
      }
      set
      {
        __isset.strSrcVCenterIP = true;
        this._strSrcVCenterIP = value;
      }
    }

    public int ISrcVCenterPort
    {
      get
      {
        return _iSrcVCenterPort;
      }
      set
      {
        __isset.iSrcVCenterPort = true;
        this._iSrcVCenterPort = value;
      }
    }

    public string StrSrcVCenterUserName
    {
      get
      {
        return _strSrcVCenterUserName;
      }
      set
      {
        __isset.strSrcVCenterUserName = true;
        this._strSrcVCenterUserName = value;
      }
    }

    public string StrSrcVCenterPassword
    {
      get
      {
        return _strSrcVCenterPassword;
      }
      set
      {
        __isset.strSrcVCenterPassword = true;
        this._strSrcVCenterPassword = value;
      }
    }

    public string StrSrcVHostIP
    {
      get
      {
        return _strSrcVHostIP;
      }
      set
      {
        __isset.strSrcVHostIP = true;
        this._strSrcVHostIP = value;
      }
    }

    public string StrSrcRealUuid
    {
      get
      {
        return _strSrcRealUuid;
      }
      set
      {
        __isset.strSrcRealUuid = true;
        this._strSrcRealUuid = value;
      }
    }

    public string StrSrcUuid
    {
      get
      {
        return _strSrcUuid;
      }
      set
      {
        __isset.strSrcUuid = true;
        this._strSrcUuid = value;
      }
    }

    public string StrSrcName
    {
      get
      {
        return _strSrcName;
      }
      set
      {
        __isset.strSrcName = true;
        this._strSrcName = value;
      }
    }

    public bool BIsTargetVHost
    {
      get
      {
        return _bIsTargetVHost;
      }
      set
      {
        __isset.bIsTargetVHost = true;
        this._bIsTargetVHost = value;
      }
    }

    public bool BIsTargetPowerOn
    {
      get
      {
        return _bIsTargetPowerOn;
      }
      set
      {
        __isset.bIsTargetPowerOn = true;
        this._bIsTargetPowerOn = value;
      }
    }

    public string StrTargetVCenterIP
    {
      get
      {
        return _strTargetVCenterIP;
      }
      set
      {
        __isset.strTargetVCenterIP = true;
        this._strTargetVCenterIP = value;
      }
    }

    public int ITargetVCenterPort
    {
      get
      {
        return _iTargetVCenterPort;
      }
      set
      {
        __isset.iTargetVCenterPort = true;
        this._iTargetVCenterPort = value;
      }
    }

    public string StrTargetVCenterUserName
    {
      get
      {
        return _strTargetVCenterUserName;
      }
      set
      {
        __isset.strTargetVCenterUserName = true;
        this._strTargetVCenterUserName = value;
      }
    }

    public string StrTargetVCenterPassword
    {
      get
      {
        return _strTargetVCenterPassword;
      }
      set
      {
        __isset.strTargetVCenterPassword = true;
        this._strTargetVCenterPassword = value;
      }
    }

    public string StrTargetVHostIP
    {
      get
      {
        return _strTargetVHostIP;
      }
      set
      {
        __isset.strTargetVHostIP = true;
        this._strTargetVHostIP = value;
      }
    }

    public string StrTargetName
    {
      get
      {
        return _strTargetName;
      }
      set
      {
        __isset.strTargetName = true;
        this._strTargetName = value;
      }
    }

    public string StrTargetStorage
    {
      get
      {
        return _strTargetStorage;
      }
      set
      {
        __isset.strTargetStorage = true;
        this._strTargetStorage = value;
      }
    }

    public long ITargetMemorySize
    {
      get
      {
        return _iTargetMemorySize;
      }
      set
      {
        __isset.iTargetMemorySize = true;
        this._iTargetMemorySize = value;
      }
    }

    public int ITargetCpus
    {
      get
      {
        return _iTargetCpus;
      }
      set
      {
        __isset.iTargetCpus = true;
        this._iTargetCpus = value;
      }
    }

    public int ITargetCpuCores
    {
      get
      {
        return _iTargetCpuCores;
      }
      set
      {
        __isset.iTargetCpuCores = true;
        this._iTargetCpuCores = value;
      }
    }

    public VMNetworkAdapter VTargetNetAdapter
    {
      get
      {
        return _vTargetNetAdapter;
      }
      set
      {
        __isset.vTargetNetAdapter = true;
        this._vTargetNetAdapter = value;
      }
    }

    /// <summary>
    /// Fills this instance from a Thrift struct on iprot. It reads field headers until Stop and
    /// dispatches on field ID. For a known ID it takes the value only if the wire type matches;
    /// anything else is skipped, so mismatched or newer senders do not break the read. Fields that
    /// do not appear keep their current values and flags, so reading into a reused instance can mix
    /// old and new data.
    /// </summary>
    public void Read (TProtocol iprot)
    {
      // Nested structs call their own Read on the same protocol, and this counts that nesting
      // depth. The finally block undoes the count even when reading throws.
      iprot.IncrementRecursionDepth();
      try
      {
        TField field;
        // Struct begin and end bracket the field loop. The end call only runs after a Stop header
        // has been seen.
        iprot.ReadStructBegin();
        while (true)
        {
          // Each header supplies a field ID and wire type. Field names play no part in matching
          // while reading.
          field = iprot.ReadFieldBegin();
          // Stop marks the end of the struct. The loop has no other exit except an exception from
          // the protocol.
          if (field.Type == TType.Stop) { 
            break;
          }
          switch (field.ID)
          {
            // A struct field builds a new object and lets it consume its own fields from the same
            // protocol, up to its own Stop marker.
            case 1:
              if (field.Type == TType.Struct) {
                BackupPoint = new VMRelocateMachineBackupPoint();
                BackupPoint.Read(iprot);
              } else { 
                // A type mismatch skips the whole value using its wire type, which keeps the
                // stream aligned for the next header. The property keeps its prior value and flag.
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 2:
              if (field.Type == TType.I32) {
                // If the same field ID appears twice, the later value overwrites the earlier one,
                // since each case assigns through the setter again.
                Id = iprot.ReadI32();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 3:
              if (field.Type == TType.I32) {
                BIsSrcVHost = iprot.ReadI32();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 4:
              if (field.Type == TType.Bool) {
                BIsSrcPowerOff = iprot.ReadBool();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 5:
              if (field.Type == TType.String) {
                StrSrcVCenterIP = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 6:
              if (field.Type == TType.I32) {
                ISrcVCenterPort = iprot.ReadI32();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 7:
              if (field.Type == TType.String) {
                StrSrcVCenterUserName = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 8:
              if (field.Type == TType.String) {
                StrSrcVCenterPassword = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 9:
              if (field.Type == TType.String) {
                StrSrcVHostIP = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 10:
              if (field.Type == TType.String) {
                StrSrcRealUuid = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 11:
              if (field.Type == TType.String) {
                StrSrcUuid = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 12:
              if (field.Type == TType.String) {
                StrSrcName = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 13:
              if (field.Type == TType.Bool) {
                BIsTargetVHost = iprot.ReadBool();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 14:
              if (field.Type == TType.Bool) {
                BIsTargetPowerOn = iprot.ReadBool();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 15:
              if (field.Type == TType.String) {
                StrTargetVCenterIP = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 16:
              if (field.Type == TType.I32) {
                ITargetVCenterPort = iprot.ReadI32();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 17:
              if (field.Type == TType.String) {
                StrTargetVCenterUserName = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 18:
              if (field.Type == TType.String) {
                StrTargetVCenterPassword = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 19:
              if (field.Type == TType.String) {
                StrTargetVHostIP = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 20:
              if (field.Type == TType.String) {
                StrTargetName = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 21:
              if (field.Type == TType.String) {
                StrTargetStorage = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 22:
              if (field.Type == TType.I64) {
                ITargetMemorySize = iprot.ReadI64();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 23:
              if (field.Type == TType.I32) {
                ITargetCpus = iprot.ReadI32();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 24:
              if (field.Type == TType.I32) {
                ITargetCpuCores = iprot.ReadI32();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 25:
              if (field.Type == TType.Struct) {
                VTargetNetAdapter = new VMNetworkAdapter();
                VTargetNetAdapter.Read(iprot);
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            // Unknown IDs are skipped by their type. For example, a field 26 of type String is
            // read and discarded, and all 25 known fields stay untouched.
            default: 
              TProtocolUtil.Skip(iprot, field.Type);
              break;
          }
          // Closes each field, whether it was read or skipped, before the next header is taken.
          iprot.ReadFieldEnd();
        }
        iprot.ReadStructEnd();
      }
      finally
      {
        // Runs on success and failure alike, so an exception in a nested Read does not leave the
        // depth count raised for later calls on the same protocol.
        iprot.DecrementRecursionDepth();
      }
    }

    /// <summary>
    /// Writes this instance as a Thrift struct: fields in ascending ID order from 1 to 25, each
    /// only if its flag is set and, for strings and structs, its value is non-null, followed by a
    /// Stop marker. For example, an item with only Id = 7 and StrSrcName = "vm1" assigned produces
    /// field 2 as I32 7, then field 12 as String, then Stop.
    /// </summary>
    public void Write(TProtocol oprot) {
      // Mirrors Read's depth counting, and the finally block releases it if a nested Write throws.
      oprot.IncrementRecursionDepth();
      try
      {
        TStruct struc = new TStruct("VMRelocateMachineExecItem");
        oprot.WriteStructBegin(struc);
        // One TField is reused for every field. Each block sets Name, Type and ID before
        // WriteFieldBegin, so nothing carries over from the previous field.
        TField field = new TField();
        // Reference fields need both checks. A property assigned null has its flag set but is
        // omitted, so the reader sees that field as absent and leaves its own flag false.
        if (BackupPoint != null && __isset.backupPoint) {
          field.Name = "backupPoint";
          field.Type = TType.Struct;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          BackupPoint.Write(oprot);
          oprot.WriteFieldEnd();
        }
        // Value-type fields are gated on the flag alone. A 0 is written once assigned, while an
        // unassigned field is omitted even though it reads as 0 locally.
        if (__isset.id) {
          field.Name = "id";
          field.Type = TType.I32;
          field.ID = 2;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(Id);
          oprot.WriteFieldEnd();
        }
        // Field 3 goes out as I32 to match the int property, which is the type Read expects back
        // for that ID.
        if (__isset.bIsSrcVHost) {
          field.Name = "bIsSrcVHost";
          field.Type = TType.I32;
          field.ID = 3;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(BIsSrcVHost);
          oprot.WriteFieldEnd();
        }
        if (__isset.bIsSrcPowerOff) {
          field.Name = "bIsSrcPowerOff";
          field.Type = TType.Bool;
          field.ID = 4;
          oprot.WriteFieldBegin(field);
          oprot.WriteBool(BIsSrcPowerOff);
          oprot.WriteFieldEnd();
        }
        if (StrSrcVCenterIP != null && __isset.strSrcVCenterIP) {
          field.Name = "strSrcVCenterIP";
          field.Type = TType.String;
          field.ID = 5;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrSrcVCenterIP);
          oprot.WriteFieldEnd();
        }
        if (__isset.iSrcVCenterPort) {
          field.Name = "iSrcVCenterPort";
          field.Type = TType.I32;
          field.ID = 6;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ISrcVCenterPort);
          oprot.WriteFieldEnd();
        }
        if (StrSrcVCenterUserName != null && __isset.strSrcVCenterUserName) {
          field.Name = "strSrcVCenterUserName";
          field.Type = TType.String;
          field.ID = 7;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrSrcVCenterUserName);
          oprot.WriteFieldEnd();
        }
        if (StrSrcVCenterPassword != null && __isset.strSrcVCenterPassword) {
          field.Name = "strSrcVCenterPassword";
          field.Type = TType.String;
          field.ID = 8;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrSrcVCenterPassword);
          oprot.WriteFieldEnd();
        }
        if (StrSrcVHostIP != null && __isset.strSrcVHostIP) {
          field.Name = "strSrcVHostIP";
          field.Type = TType.String;
          field.ID = 9;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrSrcVHostIP);
          oprot.WriteFieldEnd();
        }
        if (StrSrcRealUuid != null && __isset.strSrcRealUuid) {
          field.Name = "strSrcRealUuid";
          field.Type = TType.String;
          field.ID = 10;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrSrcRealUuid);
          oprot.WriteFieldEnd();
        }
        if (StrSrcUuid != null && __isset.strSrcUuid) {
          field.Name = "strSrcUuid";
          field.Type = TType.String;
          field.ID = 11;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrSrcUuid);
          oprot.WriteFieldEnd();
        }
        if (StrSrcName != null && __isset.strSrcName) {
          field.Name = "strSrcName";
          field.Type = TType.String;
          field.ID = 12;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrSrcName);
          oprot.WriteFieldEnd();
        }
        if (__isset.bIsTargetVHost) {
          field.Name = "bIsTargetVHost";
          field.Type = TType.Bool;
          field.ID = 13;
          oprot.WriteFieldBegin(field);
          oprot.WriteBool(BIsTargetVHost);
          oprot.WriteFieldEnd();
        }
        if (__isset.bIsTargetPowerOn) {
          field.Name = "bIsTargetPowerOn";
          field.Type = TType.Bool;
          field.ID = 14;
          oprot.WriteFieldBegin(field);
          oprot.WriteBool(BIsTargetPowerOn);
          oprot.WriteFieldEnd();
        }
        if (StrTargetVCenterIP != null && __isset.strTargetVCenterIP) {
          field.Name = "strTargetVCenterIP";
          field.Type = TType.String;
          field.ID = 15;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrTargetVCenterIP);
          oprot.WriteFieldEnd();
        }
        if (__isset.iTargetVCenterPort) {
          field.Name = "iTargetVCenterPort";
          field.Type = TType.I32;
          field.ID = 16;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITargetVCenterPort);
          oprot.WriteFieldEnd();
        }
        if (StrTargetVCenterUserName != null && __isset.strTargetVCenterUserName) {
          field.Name = "strTargetVCenterUserName";
          field.Type = TType.String;
          field.ID = 17;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrTargetVCenterUserName);
          oprot.WriteFieldEnd();
        }
        if (StrTargetVCenterPassword != null && __isset.strTargetVCenterPassword) {
          field.Name = "strTargetVCenterPassword";
          field.Type = TType.String;
          field.ID = 18;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrTargetVCenterPassword);
          oprot.WriteFieldEnd();
        }
        if (StrTargetVHostIP != null && __isset.strTargetVHostIP) {
          field.Name = "strTargetVHostIP";
          field.Type = TType.String;
          field.ID = 19;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrTargetVHostIP);
          oprot.WriteFieldEnd();
        }
        if (StrTargetName != null && __isset.strTargetName) {
          field.Name = "strTargetName";
          field.Type = TType.String;
          field.ID = 20;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrTargetName);
          oprot.WriteFieldEnd();
        }
        if (StrTargetStorage != null && __isset.strTargetStorage) {
          field.Name = "strTargetStorage";
          field.Type = TType.String;
          field.ID = 21;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrTargetStorage);
          oprot.WriteFieldEnd();
        }
        // I64 here matches the long property, and Read requires I64 for field 22.
        if (__isset.iTargetMemorySize) {
          field.Name = "iTargetMemorySize";
          field.Type = TType.I64;
          field.ID = 22;
          oprot.WriteFieldBegin(field);
          oprot.WriteI64(ITargetMemorySize);
          oprot.WriteFieldEnd();
        }
        if (__isset.iTargetCpus) {
          field.Name = "iTargetCpus";
          field.Type = TType.I32;
          field.ID = 23;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITargetCpus);
          oprot.WriteFieldEnd();
        }
        if (__isset.iTargetCpuCores) {
          field.Name = "iTargetCpuCores";
          field.Type = TType.I32;
          field.ID = 24;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITargetCpuCores);
          oprot.WriteFieldEnd();
        }
        // The nested adapter writes its own fields and Stop marker between this field's begin and
        // end.
        if (VTargetNetAdapter != null && __isset.vTargetNetAdapter) {
          field.Name = "vTargetNetAdapter";
          field.Type = TType.Struct;
          field.ID = 25;
          oprot.WriteFieldBegin(field);
          VTargetNetAdapter.Write(oprot);
          oprot.WriteFieldEnd();
        }
        // The Stop marker is what ends Read's loop on the receiving side. Without it the reader
        // would take whatever bytes follow as another field header.
        oprot.WriteFieldStop();
        oprot.WriteStructEnd();
      }
      finally
      {
        oprot.DecrementRecursionDepth();
      }
    }

    /// <summary>
    /// Builds a one-line text form that lists only the fields Write would send, in the same order
    /// and under the same conditions, as Name: value pairs separated by commas. For example, Id = 7
    /// and BIsTargetPowerOn = true give VMRelocateMachineExecItem(Id: 7, BIsTargetPowerOn: True).
    /// </summary>
    public override string ToString() {
      StringBuilder __sb = new StringBuilder("VMRelocateMachineExecItem(");
      // __first suppresses the separator before the first included field, so an item with nothing
      // set prints VMRelocateMachineExecItem().
      bool __first = true;
      if (BackupPoint != null && __isset.backupPoint) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("BackupPoint: ");
        // A nested struct contributes its own ToString output in place, parentheses included.
        __sb.Append(BackupPoint== null ? "<null>" : BackupPoint.ToString());
      }
      if (__isset.id) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("Id: ");
        __sb.Append(Id);
      }
      if (__isset.bIsSrcVHost) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("BIsSrcVHost: ");
        __sb.Append(BIsSrcVHost);
      }
      if (__isset.bIsSrcPowerOff) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("BIsSrcPowerOff: ");
        __sb.Append(BIsSrcPowerOff);
      }
      // Strings are appended as is, with no quotes or escaping, so an empty string shows as
      // nothing after the colon.
      if (StrSrcVCenterIP != null && __isset.strSrcVCenterIP) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrSrcVCenterIP: ");
        __sb.Append(StrSrcVCenterIP);
      }
      if (__isset.iSrcVCenterPort) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("ISrcVCenterPort: ");
        __sb.Append(ISrcVCenterPort);
      }
      if (StrSrcVCenterUserName != null && __isset.strSrcVCenterUserName) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrSrcVCenterUserName: ");
        __sb.Append(StrSrcVCenterUserName);
      }
      if (StrSrcVCenterPassword != null && __isset.strSrcVCenterPassword) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrSrcVCenterPassword: ");
        __sb.Append(StrSrcVCenterPassword);
      }
      if (StrSrcVHostIP != null && __isset.strSrcVHostIP) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrSrcVHostIP: ");
        __sb.Append(StrSrcVHostIP);
      }
      if (StrSrcRealUuid != null && __isset.strSrcRealUuid) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrSrcRealUuid: ");
        __sb.Append(StrSrcRealUuid);
      }
      if (StrSrcUuid != null && __isset.strSrcUuid) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrSrcUuid: ");
        __sb.Append(StrSrcUuid);
      }
      if (StrSrcName != null && __isset.strSrcName) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrSrcName: ");
        __sb.Append(StrSrcName);
      }
      if (__isset.bIsTargetVHost) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("BIsTargetVHost: ");
        __sb.Append(BIsTargetVHost);
      }
      if (__isset.bIsTargetPowerOn) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("BIsTargetPowerOn: ");
        __sb.Append(BIsTargetPowerOn);
      }
      if (StrTargetVCenterIP != null && __isset.strTargetVCenterIP) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrTargetVCenterIP: ");
        __sb.Append(StrTargetVCenterIP);
      }
      if (__isset.iTargetVCenterPort) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("ITargetVCenterPort: ");
        __sb.Append(ITargetVCenterPort);
      }
      if (StrTargetVCenterUserName != null && __isset.strTargetVCenterUserName) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrTargetVCenterUserName: ");
        __sb.Append(StrTargetVCenterUserName);
      }
      if (StrTargetVCenterPassword != null && __isset.strTargetVCenterPassword) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrTargetVCenterPassword: ");
        __sb.Append(StrTargetVCenterPassword);
      }
      if (StrTargetVHostIP != null && __isset.strTargetVHostIP) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrTargetVHostIP: ");
        __sb.Append(StrTargetVHostIP);
      }
      if (StrTargetName != null && __isset.strTargetName) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrTargetName: ");
        __sb.Append(StrTargetName);
      }
      if (StrTargetStorage != null && __isset.strTargetStorage) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrTargetStorage: ");
        __sb.Append(StrTargetStorage);
      }
      if (__isset.iTargetMemorySize) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("ITargetMemorySize: ");
        __sb.Append(ITargetMemorySize);
      }
      if (__isset.iTargetCpus) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("ITargetCpus: ");
        __sb.Append(ITargetCpus);
      }
      if (__isset.iTargetCpuCores) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("ITargetCpuCores: ");
        __sb.Append(ITargetCpuCores);
      }
      if (VTargetNetAdapter != null && __isset.vTargetNetAdapter) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("VTargetNetAdapter: ");
        __sb.Append(VTargetNetAdapter== null ? "<null>" : VTargetNetAdapter.ToString());
      }
      // The closing parenthesis is added even when no field was included.
      __sb.Append(")");
      return __sb.ToString();
    }

  }

}
