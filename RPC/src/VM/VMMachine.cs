/*
 * Carries a virtual machine's description as a Thrift struct with field IDs 1 through 10: four
 * strings, two 32-bit counts, three 64-bit sizes and a list of VMDisk entries. Every property
 * setter raises a matching flag in __isset, and Write and ToString use those flags to decide which
 * fields exist. Read walks the incoming fields until the stop marker. It fills properties through
 * their setters, so the flags follow the data, and it hands each disk to VMDisk.Read. Read and
 * Write both bracket their work with the protocol's recursion-depth counter, so nested disk
 * structs count against the same limit.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Thrift;
using Thrift.Collections;
using Thrift.Protocol;
using Thrift.Transport;

namespace RPC.VM
{
  [Serializable]
  public class VMMachine : TBase
  {
    /// <summary>
    /// Backing values start as null or zero; whether a value counts as present is tracked only by
    /// __isset, not by the value itself.
    /// </summary>
    private string _strUuid;
    private string _strName;
    private string _strNameFriendly;
    private string _strNameOS;
    private int _iCpu;
    private int _iCpuCore;
    private long _iMemorySize;
    private long _llSizeAlloc;
    private long _llSizeReal;
    private List<RPC.VM.VMDisk> _vecDisks;

    /// <summary>
    /// One flag per field. Setters set a flag to true and nothing in this class sets one back to
    /// false, so an instance that once read field 5 keeps reporting it even after a later Read
    /// whose data lacks that field.
    /// </summary>
    [Serializable]
    public struct Isset {
      public bool strUuid;
      public bool strName;
      public bool strNameFriendly;
      public bool strNameOS;
      public bool iCpu;
      public bool iCpuCore;
      public bool iMemorySize;
      public bool llSizeAlloc;
      public bool llSizeReal;
      public bool vecDisks;
    }

    /// <summary>
    /// Public so callers can set or clear a flag directly; for example, __isset.iCpu = false keeps
    /// ICpu out of Write and ToString without touching its value.
    /// </summary>
    public Isset __isset;

    public string StrUuid
    {
      get
      {
        return _strUuid;
      }
      set
      {
        // Assigning marks the field present even when the value is null; Write and ToString still
        // skip it because they also test for null.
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

    public int ICpu
    {
      get
      {
        return _iCpu;
      }
      set
      {
        // Assigning 0 still marks the field present, so ICpu = 0 is written as field 5 with value
        // 0, whereas a never-set ICpu is omitted.
        __isset.iCpu = true;
        this._iCpu = value;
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
        __isset.iCpuCore = true;
        this._iCpuCore = value;
      }
    }

    public long IMemorySize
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

    public List<RPC.VM.VMDisk> VecDisks
    {
      get
      {
        return _vecDisks;
      }
      set
      {
        __isset.vecDisks = true;
        // The caller's list is stored by reference, so disks added to it later show up in the next
        // Write.
        this._vecDisks = value;
      }
    }

    public VMMachine() {
    }

    /// <summary>
    /// Reads one VMMachine struct from the protocol's current position; fields may arrive in any
    /// order, and each present field overwrites its property through the setter.
    /// </summary>
    public void Read (TProtocol iprot)
    {
      // Counts this struct against the protocol's nesting limit; the matching decrement sits in
      // the finally block so an exception part-way through leaves the counter balanced.
      iprot.IncrementRecursionDepth();
      try
      {
        TField field;
        iprot.ReadStructBegin();
        while (true)
        {
          field = iprot.ReadFieldBegin();
          // The stop marker that Write emits ends the field list; the loop has no other exit.
          if (field.Type == TType.Stop) { 
            break;
          }
          // Each ID is accepted only with its declared wire type; otherwise the value is skipped
          // and the property left untouched. For example, field 5 arriving as I64 is skipped, so
          // ICpu stays 0 and __isset.iCpu stays false.
          switch (field.ID)
          {
            case 1:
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
                ICpu = iprot.ReadI32();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 6:
              if (field.Type == TType.I32) {
                ICpuCore = iprot.ReadI32();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 7:
              if (field.Type == TType.I64) {
                IMemorySize = iprot.ReadI64();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 8:
              if (field.Type == TType.I64) {
                LlSizeAlloc = iprot.ReadI64();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 9:
              if (field.Type == TType.I64) {
                LlSizeReal = iprot.ReadI64();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 10:
              if (field.Type == TType.List) {
                {
                  // A fresh list replaces any previous one rather than being appended to; the
                  // element count comes from the list header, and a count of 0 gives an empty but
                  // flagged list.
                  VecDisks = new List<RPC.VM.VMDisk>();
                  TList _list25 = iprot.ReadListBegin();
                  for( int _i26 = 0; _i26 < _list25.Count; ++_i26)
                  {
                    RPC.VM.VMDisk _elem27;
                    _elem27 = new RPC.VM.VMDisk();
                    // Each disk reads its own nested struct from the same protocol before the next
                    // element starts.
                    _elem27.Read(iprot);
                    VecDisks.Add(_elem27);
                  }
                  iprot.ReadListEnd();
                }
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            default: 
              // Unknown IDs are skipped whole, so data carrying extra fields still reads; Skip
              // consumes the value by its wire type to keep the stream aligned.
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
    /// Emits only flagged fields, in ascending ID order, then the stop marker; an instance with
    /// nothing set writes an empty struct.
    /// </summary>
    public void Write(TProtocol oprot) {
      oprot.IncrementRecursionDepth();
      try
      {
        TStruct struc = new TStruct("VMMachine");
        oprot.WriteStructBegin(struc);
        // One TField is reused; each block resets Name, Type and ID before WriteFieldBegin, so a
        // block that set only some of them would inherit the previous field's values.
        TField field = new TField();
        // String fields need both a non-null value and the flag; a null string assigned through
        // the setter is flagged but still omitted.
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
        // Number fields have no null case, so the flag alone decides, and a set value of 0 is
        // written.
        if (__isset.iCpu) {
          field.Name = "iCpu";
          field.Type = TType.I32;
          field.ID = 5;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ICpu);
          oprot.WriteFieldEnd();
        }
        if (__isset.iCpuCore) {
          field.Name = "iCpuCore";
          field.Type = TType.I32;
          field.ID = 6;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ICpuCore);
          oprot.WriteFieldEnd();
        }
        if (__isset.iMemorySize) {
          field.Name = "iMemorySize";
          field.Type = TType.I64;
          field.ID = 7;
          oprot.WriteFieldBegin(field);
          oprot.WriteI64(IMemorySize);
          oprot.WriteFieldEnd();
        }
        if (__isset.llSizeAlloc) {
          field.Name = "llSizeAlloc";
          field.Type = TType.I64;
          field.ID = 8;
          oprot.WriteFieldBegin(field);
          oprot.WriteI64(LlSizeAlloc);
          oprot.WriteFieldEnd();
        }
        if (__isset.llSizeReal) {
          field.Name = "llSizeReal";
          field.Type = TType.I64;
          field.ID = 9;
          oprot.WriteFieldBegin(field);
          oprot.WriteI64(LlSizeReal);
          oprot.WriteFieldEnd();
        }
        if (VecDisks != null && __isset.vecDisks) {
          field.Name = "vecDisks";
          field.Type = TType.List;
          field.ID = 10;
          oprot.WriteFieldBegin(field);
          {
            // The header records element type Struct and the count, which Read uses to know how
            // many VMDisk entries follow; each disk then writes itself.
            oprot.WriteListBegin(new TList(TType.Struct, VecDisks.Count));
            foreach (RPC.VM.VMDisk _iter28 in VecDisks)
            {
              _iter28.Write(oprot);
            }
            oprot.WriteListEnd();
          }
          oprot.WriteFieldEnd();
        }
        // Read's loop ends only on this marker, so it must follow the last field.
        oprot.WriteFieldStop();
        oprot.WriteStructEnd();
      }
      finally
      {
        oprot.DecrementRecursionDepth();
      }
    }

    /// <summary>
    /// Builds a one-line summary of the present fields in ID order; for example, with StrName "vm1"
    /// and ICpu 4 set, it gives VMMachine(StrName: vm1, ICpu: 4).
    /// </summary>
    public override string ToString() {
      StringBuilder __sb = new StringBuilder("VMMachine(");
      // Puts the ", " separator before every listed field except the first, so the text inside the
      // parentheses never begins with a comma.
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
      if (__isset.iCpu) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("ICpu: ");
        __sb.Append(ICpu);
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
        // Appends the list object's own ToString, which for List<T> is its type name, not the
        // individual disks.
        __sb.Append(VecDisks);
      }
      __sb.Append(")");
      return __sb.ToString();
    }
  }

}
