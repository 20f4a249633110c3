/*
 * Holds one machine record (identifiers, names, CPU core count, memory size, two 64-bit sizes and
 * a list of VMDisk entries) and moves it to and from a Thrift protocol stream. Every property
 * setter raises a matching flag in __isset, and those flags decide what Write and ToString emit.
 * Read walks tagged fields until the stop marker and assigns through the setters, so the values it
 * reads are flagged for a later Write. Nested disks are handed to VMDisk's own Read and Write,
 * which share the same protocol object and recursion-depth counter.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Thrift;
using Thrift.Collections;
using Thrift.Protocol;
using Thrift.Transport;

namespace RPC.DAO
{
  /// <summary>VMMachine</summary>
  [Serializable]
  public class VMMachine : TBase
  {
    /// <summary>
    /// Backing fields are only reached through the properties, so a value assigned here directly
    /// would not raise its __isset flag and Write would omit it.
    /// </summary>
    private string _strUuid;
    private string _strName;
    private string _strNameFriendly;
    private string _strNameOS;
    private int _iCpuCore;
    private int _iMemorySize;
    private long _llSizeAlloc;
    private long _llSizeReal;
    /// <summary>
    /// Each element is serialized by VMDisk itself; Read replaces this whole list rather than
    /// appending to an existing one.
    /// </summary>
    private List<VMDisk> _vecDisks;

    public string StrUuid
    {
      get
      {
        return _strUuid;
      }
      set
      {
        // Raising the flag before storing means even null counts as set; Write and ToString still
        // skip a null string because they test both conditions.
        __isset.strUuid = true;
        this._strUuid = value;
      }
    }

    public string StrName
    {
      get
      {
        return _strName;
      }
      set
      {
        __isset.strName = true;
        this._strName = value;
      }
    }

    public string StrNameFriendly
    {
      get
      {
        return _strNameFriendly;
      }
      set
      {
        __isset.strNameFriendly = true;
        this._strNameFriendly = value;
      }
    }

    public string StrNameOS
    {
      get
      {
        return _strNameOS;
      }
      set
      {
        __isset.strNameOS = true;
        this._strNameOS = value;
      }
    }

    public int ICpuCore
    {
      get
      {
        return _iCpuCore;
      }
      set
      {
        // For value-type fields the flag alone controls output, so assigning 0 still makes Write
        // emit field 5 with value 0, while a fresh instance emits nothing for it.
        __isset.iCpuCore = true;
        this._iCpuCore = value;
      }
    }

    public int IMemorySize
    {
      get
      {
        return _iMemorySize;
      }
      set
      {
        __isset.iMemorySize = true;
        this._iMemorySize = value;
      }
    }

    public long LlSizeAlloc
    {
      get
      {
        return _llSizeAlloc;
      }
      set
      {
        __isset.llSizeAlloc = true;
        this._llSizeAlloc = value;
      }
    }

    public long LlSizeReal
    {
      get
      {
        return _llSizeReal;
      }
      set
      {
        __isset.llSizeReal = true;
        this._llSizeReal = value;
      }
    }

    public List<VMDisk> VecDisks
    {
      get
      {
        return _vecDisks;
      }
      set
      {
        __isset.vecDisks = true;
        this._vecDisks = value;
      }
    }


    /// <summary>
    /// A struct of flags that starts all false on a new instance; because it is a public field, a
    /// caller can clear a flag to drop a field from Write without touching the stored value.
    /// </summary>
    public Isset __isset;
    [Serializable]
    public struct Isset {
      public bool strUuid;
      public bool strName;
      public bool strNameFriendly;
      public bool strNameOS;
      public bool iCpuCore;
      public bool iMemorySize;
      public bool llSizeAlloc;
      public bool llSizeReal;
      public bool vecDisks;
    }

    public VMMachine() {
    }

    /// <summary>
    /// Reads fields in whatever order they arrive and matches them by numeric ID, not by name or
    /// position. Fields absent from the stream keep their previous values and flags, since nothing
    /// is reset first.
    /// </summary>
    public void Read (TProtocol iprot)
    {
      // Paired with the decrement in finally so the depth is restored even when a read throws
      // partway through.
      iprot.IncrementRecursionDepth();
      try
      {
        TField field;
        iprot.ReadStructBegin();
        // Ends only on a Stop-typed field header; a stream that never supplies one makes
        // ReadFieldBegin fail rather than loop forever.
        while (true)
        {
          field = iprot.ReadFieldBegin();
          if (field.Type == TType.Stop) { 
            break;
          }
          switch (field.ID)
          {
            case 1:
              // A known ID with an unexpected wire type is skipped, e.g. field 5 arriving as I64
              // leaves ICpuCore and its flag untouched.
              if (field.Type == TType.String) {
                StrUuid = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 2:
              if (field.Type == TType.String) {
                StrName = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 3:
              if (field.Type == TType.String) {
                StrNameFriendly = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 4:
              if (field.Type == TType.String) {
                StrNameOS = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 5:
              if (field.Type == TType.I32) {
                ICpuCore = iprot.ReadI32();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 6:
              if (field.Type == TType.I32) {
                IMemorySize = iprot.ReadI32();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 7:
              if (field.Type == TType.I64) {
                LlSizeAlloc = iprot.ReadI64();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 8:
              if (field.Type == TType.I64) {
                LlSizeReal = iprot.ReadI64();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 9:
              if (field.Type == TType.List) {
                {
                  // A new list is created even when the stream carries zero elements, so an empty
                  // list on the wire yields an empty, flagged VecDisks, not null.
                  VecDisks = new List<VMDisk>();
                  TList _list29 = iprot.ReadListBegin();
                  // The element count comes from the list header; each element is read as a whole
                  // VMDisk struct through its own Read.
                  for( int _i30 = 0; _i30 < _list29.Count; ++_i30)
                  {
                    VMDisk _elem31;
                    _elem31 = new VMDisk();
                    _elem31.Read(iprot);
                    VecDisks.Add(_elem31);
                  }
                  iprot.ReadListEnd();
                }
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            // Unknown IDs are skipped so a stream carrying extra fields can still be read.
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
    /// Emits fields in ID order 1 to 9, each only if flagged, then a stop marker. A new instance
    /// with no setters called writes just an empty struct.
    /// </summary>
    public void Write(TProtocol oprot) {
      oprot.IncrementRecursionDepth();
      try
      {
        TStruct struc = new TStruct("VMMachine");
        oprot.WriteStructBegin(struc);
        // One TField instance is reused for every field; its Name, Type and ID are overwritten
        // before each WriteFieldBegin.
        TField field = new TField();
        // Reference-type fields need both a non-null value and a raised flag to be written.
        if (StrUuid != null && __isset.strUuid) {
          field.Name = "strUuid";
          field.Type = TType.String;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrUuid);
          oprot.WriteFieldEnd();
        }
        if (StrName != null && __isset.strName) {
          field.Name = "strName";
          field.Type = TType.String;
          field.ID = 2;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrName);
          oprot.WriteFieldEnd();
        }
        if (StrNameFriendly != null && __isset.strNameFriendly) {
          field.Name = "strNameFriendly";
          field.Type = TType.String;
          field.ID = 3;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrNameFriendly);
          oprot.WriteFieldEnd();
        }
        if (StrNameOS != null && __isset.strNameOS) {
          field.Name = "strNameOS";
          field.Type = TType.String;
          field.ID = 4;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrNameOS);
          oprot.WriteFieldEnd();
        }
        if (__isset.iCpuCore) {
          field.Name = "iCpuCore";
          field.Type = TType.I32;
          field.ID = 5;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ICpuCore);
          oprot.WriteFieldEnd();
        }
        if (__isset.iMemorySize) {
          field.Name = "iMemorySize";
          field.Type = TType.I32;
          field.ID = 6;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(IMemorySize);
          oprot.WriteFieldEnd();
        }
        if (__isset.llSizeAlloc) {
          field.Name = "llSizeAlloc";
          field.Type = TType.I64;
          field.ID = 7;
          oprot.WriteFieldBegin(field);
          oprot.WriteI64(LlSizeAlloc);
          oprot.WriteFieldEnd();
        }
        if (__isset.llSizeReal) {
          field.Name = "llSizeReal";
          field.Type = TType.I64;
          field.ID = 8;
          oprot.WriteFieldBegin(field);
          oprot.WriteI64(LlSizeReal);
          oprot.WriteFieldEnd();
        }
        if (VecDisks != null && __isset.vecDisks) {
          field.Name = "vecDisks";
          field.Type = TType.List;
          field.ID = 9;
          oprot.WriteFieldBegin(field);
          {
            // The header records the element type as Struct and the current count; the list must
            // not change size while the foreach runs.
            oprot.WriteListBegin(new TList(TType.Struct, VecDisks.Count));
            foreach (VMDisk _iter32 in VecDisks)
            {
              _iter32.Write(oprot);
            }
            oprot.WriteListEnd();
          }
          oprot.WriteFieldEnd();
        }
        // The stop marker is what ends the field loop in Read on the receiving side.
        oprot.WriteFieldStop();
        oprot.WriteStructEnd();
      }
      finally
      {
        oprot.DecrementRecursionDepth();
      }
    }

    /// <summary>
    /// Lists only the fields Write would send, using the same null-and-flag tests, inside
    /// "VMMachine(...)".
    /// </summary>
    public override string ToString() {
      StringBuilder __sb = new StringBuilder("VMMachine(");
      // Tracks whether a separator is needed, so fields are joined with ", " and no leading comma
      // appears.
      bool __first = true;
      if (StrUuid != null && __isset.strUuid) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrUuid: ");
        __sb.Append(StrUuid);
      }
      if (StrName != null && __isset.strName) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrName: ");
        __sb.Append(StrName);
      }
      if (StrNameFriendly != null && __isset.strNameFriendly) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrNameFriendly: ");
        __sb.Append(StrNameFriendly);
      }
      if (StrNameOS != null && __isset.strNameOS) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrNameOS: ");
        __sb.Append(StrNameOS);
      }
      if (__isset.iCpuCore) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("ICpuCore: ");
        __sb.Append(ICpuCore);
      }
      if (__isset.iMemorySize) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("IMemorySize: ");
        __sb.Append(IMemorySize);
      }
      if (__isset.llSizeAlloc) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("LlSizeAlloc: ");
        __sb.Append(LlSizeAlloc);
      }
      if (__isset.llSizeReal) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("LlSizeReal: ");
        __sb.Append(LlSizeReal);
      }
      if (VecDisks != null && __isset.vecDisks) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("VecDisks: ");
        // Appends the list object through its own ToString rather than iterating over the VMDisk
        // entries.
        __sb.Append(VecDisks);
      }
      __sb.Append(")");
      return __sb.ToString();
    }

  }

}
