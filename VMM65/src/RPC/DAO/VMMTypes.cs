/*
 * Defines three Thrift structs for disks, hosts and host storage, each of which can read itself
 * from a TProtocol, write itself to one, and print itself. Every property setter also raises the
 * matching flag in the public __isset struct, and those flags decide which fields Write emits and
 * ToString shows. Read walks incoming fields by numeric ID until a Stop marker, assigns through
 * the setters so the flags mirror what arrived, and skips unknown IDs or mismatched types. VMHost
 * holds lists of VMMachine and VMHostStroage and hands each element's Read and Write to that
 * element, so one call covers a host and everything it lists.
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
  /// <summary>
  /// Wire struct with six optional fields, IDs 1 to 6 in declaration order; a field only travels
  /// when its __isset flag is true.
  /// </summary>
  [Serializable]
  public class VMDisk : TBase
  {
    private string _strUuid;
    private string _strName;
    private string _strStoragePath;
    /// <summary>
    /// Carried as a Thrift I16, so the wire type matches the 16-bit field exactly.
    /// </summary>
    private short _iChannel;
    private long _llSizeAlloc;
    private long _llSizeReal;

    /// <summary>
    /// One flag per field, all false in a fresh object because bool defaults to false, so a new
    /// VMDisk with no setters called writes an empty struct holding only the Stop marker.
    /// </summary>
    [Serializable]
    public struct Isset {
      public bool strUuid;
      public bool strName;
      public bool strStoragePath;
      public bool iChannel;
      public bool llSizeAlloc;
      public bool llSizeReal;
    }

    public string StrUuid {
      get {
        return _strUuid;
      }
      // Raising the flag here is what makes a later Write include the field; assigning null still
      // raises it, but Write also checks for null and leaves the field out.
      set {
        __isset.strUuid = true;
        this._strUuid = value;
      }
    }

    public string StrName {
      get {
        return _strName;
      }
      set {
        __isset.strName = true;
        this._strName = value;
      }
    }

    public string StrStoragePath {
      get {
        return _strStoragePath;
      }
      set {
        __isset.strStoragePath = true;
        this._strStoragePath = value;
      }
    }

    public short IChannel {
      get {
        return _iChannel;
      }
      set {
        __isset.iChannel = true;
        this._iChannel = value;
      }
    }

    public long LlSizeAlloc {
      get {
        return _llSizeAlloc;
      }
      set {
        __isset.llSizeAlloc = true;
        this._llSizeAlloc = value;
      }
    }

    public long LlSizeReal {
      get {
        return _llSizeReal;
      }
      set {
        __isset.llSizeReal = true;
        this._llSizeReal = value;
      }
    }


    /// <summary>
    /// Public and mutable, so callers can clear a flag directly to keep a field out of Write and
    /// ToString without changing its stored value.
    /// </summary>
    public Isset __isset;

    /// <summary>
    /// Fills this object from the protocol in place; fields absent from the input keep whatever
    /// value and flag they already had, and if an ID appears twice the last value wins.
    /// </summary>
    public void Read (TProtocol iprot)
    {
      // Paired with the decrement in finally so the depth count stays balanced even when a read
      // throws, letting the protocol enforce its nesting limit across nested structs.
      iprot.IncrementRecursionDepth();
      try
      {
        TField field;
        iprot.ReadStructBegin();
        // Ends only on a Stop field, which the peer's Write emits after its last field; truncated
        // input fails inside the protocol rather than here.
        while (true)
        {
          field = iprot.ReadFieldBegin();
          if (field.Type == TType.Stop) { 
            break;
          }
          // A field is accepted only when both its ID and its wire type match; for example ID 4
          // arriving as I32 instead of I16 is skipped whole, leaving IChannel and its flag
          // untouched.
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
                StrStoragePath = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 4:
              if (field.Type == TType.I16) {
                IChannel = iprot.ReadI16();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 5:
              if (field.Type == TType.I64) {
                LlSizeAlloc = iprot.ReadI64();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 6:
              if (field.Type == TType.I64) {
                LlSizeReal = iprot.ReadI64();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            // Unknown IDs are skipped, so data from a peer that sends extra fields still reads
            // without error.
            default: 
              TProtocolUtil.Skip(iprot, field.Type);
              break;
          }
          // Called for every field, including skipped ones, so the protocol's field framing stays
          // in step.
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
    /// Emits set fields in ID order and ends with a Stop field, which is the marker Read's loop
    /// waits for.
    /// </summary>
    public void Write(TProtocol oprot) {
      oprot.IncrementRecursionDepth();
      try
      {
        TStruct struc = new TStruct("VMDisk");
        oprot.WriteStructBegin(struc);
        // One TField is reused, and each block overwrites its Name, Type and ID before
        // WriteFieldBegin, so no value carries over between fields.
        TField field = new TField();
        // String fields need both a non-null value and a raised flag; either one missing leaves
        // the field off the wire.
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
        if (StrStoragePath != null && __isset.strStoragePath) {
          field.Name = "strStoragePath";
          field.Type = TType.String;
          field.ID = 3;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrStoragePath);
          oprot.WriteFieldEnd();
        }
        // Value-type fields are written whenever their flag is set, including zero, so a flag-set
        // IChannel of 0 still goes out as field 4.
        if (__isset.iChannel) {
          field.Name = "iChannel";
          field.Type = TType.I16;
          field.ID = 4;
          oprot.WriteFieldBegin(field);
          oprot.WriteI16(IChannel);
          oprot.WriteFieldEnd();
        }
        if (__isset.llSizeAlloc) {
          field.Name = "llSizeAlloc";
          field.Type = TType.I64;
          field.ID = 5;
          oprot.WriteFieldBegin(field);
          oprot.WriteI64(LlSizeAlloc);
          oprot.WriteFieldEnd();
        }
        if (__isset.llSizeReal) {
          field.Name = "llSizeReal";
          field.Type = TType.I64;
          field.ID = 6;
          oprot.WriteFieldBegin(field);
          oprot.WriteI64(LlSizeReal);
          oprot.WriteFieldEnd();
        }
        // Without this Stop marker the reader's loop would run past the struct into whatever
        // follows.
        oprot.WriteFieldStop();
        oprot.WriteStructEnd();
      }
      finally
      {
        oprot.DecrementRecursionDepth();
      }
    }

    /// <summary>
    /// Lists set fields in ID order inside "VMDisk(...)"; with only IChannel = 2 and LlSizeReal = 5
    /// set the result is "VMDisk(IChannel: 2, LlSizeReal: 5)", and with nothing set it is
    /// "VMDisk()".
    /// </summary>
    public override string ToString() {
      StringBuilder __sb = new StringBuilder("VMDisk(");
      // Stays true until the first field is printed, so the ", " separator goes only between
      // fields and never before the first.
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
      if (StrStoragePath != null && __isset.strStoragePath) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrStoragePath: ");
        __sb.Append(StrStoragePath);
      }
      if (__isset.iChannel) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("IChannel: ");
        __sb.Append(IChannel);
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
      __sb.Append(")");
      return __sb.ToString();
    }

  }


  /// <summary>
  /// Wire struct for a host: three strings, an I32, and two lists of nested structs, IDs 1 to 6,
  /// all gated by __isset in the same way as VMDisk.
  /// </summary>
  [Serializable]
  public class VMHost : TBase
  {
    private string _strUuid;
    private string _strName;
    private string _strAddr;
    private int _iDeviceType;
    /// <summary>
    /// Holds whatever list object was assigned or built by Read; the setter stores the reference
    /// itself.
    /// </summary>
    private List<VMMachine> _vecMachines;
    private List<VMHostStroage> _vecStorages;

    [Serializable]
    public struct Isset {
      public bool strUuid;
      public bool strName;
      public bool strAddr;
      public bool iDeviceType;
      public bool vecMachines;
      public bool vecStorages;
    }

    public string StrUuid {
      get {
        return _strUuid;
      }
      set {
        __isset.strUuid = true;
        this._strUuid = value;
      }
    }

    public string StrName {
      get {
        return _strName;
      }
      set {
        __isset.strName = true;
        this._strName = value;
      }
    }

    public string StrAddr {
      get {
        return _strAddr;
      }
      set {
        __isset.strAddr = true;
        this._strAddr = value;
      }
    }

    public int IDeviceType {
      get {
        return _iDeviceType;
      }
      set {
        __isset.iDeviceType = true;
        this._iDeviceType = value;
      }
    }

    public List<VMMachine> VecMachines {
      get {
        return _vecMachines;
      }
      // Only assigning a list raises the flag; adding items to the current list through the getter
      // leaves it unchanged, so a list put into a fresh object must be assigned, not filled
      // through a null getter.
      set {
        __isset.vecMachines = true;
        this._vecMachines = value;
      }
    }

    public List<VMHostStroage> VecStorages {
      get {
        return _vecStorages;
      }
      set {
        __isset.vecStorages = true;
        this._vecStorages = value;
      }
    }


    public Isset __isset;

    /// <summary>
    /// Same field loop as VMDisk.Read, plus two list fields whose elements are read as nested
    /// structs, each with its own recursion-depth step inside this one.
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
                StrAddr = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 4:
              if (field.Type == TType.I32) {
                IDeviceType = iprot.ReadI32();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 5:
              if (field.Type == TType.List) {
                {
                  // A new list replaces any earlier one, so repeated reads do not append to an old
                  // list.
                  VecMachines = new List<VMMachine>();
                  TList _list13 = iprot.ReadListBegin();
                  // The element count comes from the list header; an empty list header gives an
                  // empty, non-null list with the flag raised.
                  for( int _i14 = 0; _i14 < _list13.Count; ++_i14)
                  {
                    // Each element gets a fresh object and reads its own fields, consuming exactly
                    // its struct's bytes before the next element starts.
                    VMMachine _elem15 = new VMMachine();
                    _elem15.Read(iprot);
                    VecMachines.Add(_elem15);
                  }
                  iprot.ReadListEnd();
                }
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 6:
              if (field.Type == TType.List) {
                {
                  VecStorages = new List<VMHostStroage>();
                  TList _list16 = iprot.ReadListBegin();
                  for( int _i17 = 0; _i17 < _list16.Count; ++_i17)
                  {
                    VMHostStroage _elem18 = new VMHostStroage();
                    _elem18.Read(iprot);
                    VecStorages.Add(_elem18);
                  }
                  iprot.ReadListEnd();
                }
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
    /// Writes the scalar fields as VMDisk does, then each list as a Struct-typed list header with
    /// its count, followed by every element's own Write.
    /// </summary>
    public void Write(TProtocol oprot) {
      oprot.IncrementRecursionDepth();
      try
      {
        TStruct struc = new TStruct("VMHost");
        oprot.WriteStructBegin(struc);
        TField field = new TField();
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
        if (StrAddr != null && __isset.strAddr) {
          field.Name = "strAddr";
          field.Type = TType.String;
          field.ID = 3;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrAddr);
          oprot.WriteFieldEnd();
        }
        if (__isset.iDeviceType) {
          field.Name = "iDeviceType";
          field.Type = TType.I32;
          field.ID = 4;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(IDeviceType);
          oprot.WriteFieldEnd();
        }
        // A null list is left off the wire even if its flag is set, while an empty list is still
        // written as a header with count 0.
        if (VecMachines != null && __isset.vecMachines) {
          field.Name = "vecMachines";
          field.Type = TType.List;
          field.ID = 5;
          oprot.WriteFieldBegin(field);
          {
            // The count written here must match the number of elements written below, because Read
            // loops exactly that many times.
            oprot.WriteListBegin(new TList(TType.Struct, VecMachines.Count));
            foreach (VMMachine _iter19 in VecMachines)
            {
              _iter19.Write(oprot);
            }
            oprot.WriteListEnd();
          }
          oprot.WriteFieldEnd();
        }
        if (VecStorages != null && __isset.vecStorages) {
          field.Name = "vecStorages";
          field.Type = TType.List;
          field.ID = 6;
          oprot.WriteFieldBegin(field);
          {
            oprot.WriteListBegin(new TList(TType.Struct, VecStorages.Count));
            foreach (VMHostStroage _iter20 in VecStorages)
            {
              _iter20.Write(oprot);
            }
            oprot.WriteListEnd();
          }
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
    /// Same layout as VMDisk.ToString inside "VMHost(...)".
    /// </summary>
    public override string ToString() {
      StringBuilder __sb = new StringBuilder("VMHost(");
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
      if (StrAddr != null && __isset.strAddr) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrAddr: ");
        __sb.Append(StrAddr);
      }
      if (__isset.iDeviceType) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("IDeviceType: ");
        __sb.Append(IDeviceType);
      }
      if (VecMachines != null && __isset.vecMachines) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("VecMachines: ");
        // StringBuilder.Append(object) uses List's own ToString, so this part shows the list's
        // type name rather than its elements.
        __sb.Append(VecMachines);
      }
      if (VecStorages != null && __isset.vecStorages) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("VecStorages: ");
        __sb.Append(VecStorages);
      }
      __sb.Append(")");
      return __sb.ToString();
    }

  }


  /// <summary>
  /// Wire struct for one storage entry: two strings and two I64 sizes, IDs 1 to 4, gated by __isset
  /// as in the other structs; it is the element type of VMHost's storage list.
  /// </summary>
  [Serializable]
  public class VMHostStroage : TBase
  {
    private string _strName;
    private string _strPath;
    private long _llSizeTotal;
    private long _llSizeUsed;

    [Serializable]
    public struct Isset {
      public bool strName;
      public bool strPath;
      public bool llSizeTotal;
      public bool llSizeUsed;
    }

    public string StrName {
      get {
        return _strName;
      }
      set {
        __isset.strName = true;
        this._strName = value;
      }
    }

    public string StrPath {
      get {
        return _strPath;
      }
      set {
        __isset.strPath = true;
        this._strPath = value;
      }
    }

    public long LlSizeTotal {
      get {
        return _llSizeTotal;
      }
      set {
        __isset.llSizeTotal = true;
        this._llSizeTotal = value;
      }
    }

    public long LlSizeUsed {
      get {
        return _llSizeUsed;
      }
      set {
        __isset.llSizeUsed = true;
        this._llSizeUsed = value;
      }
    }


    public Isset __isset;

    /// <summary>
    /// Reads in place by ID until Stop, accepting only String for IDs 1 and 2 and I64 for IDs 3 and
    /// 4 and skipping anything else, so it consumes exactly one nested element when VMHost.Read
    /// calls it.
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
                StrName = iprot.ReadString();
              } else { 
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

    /// <summary>
    /// Writes set fields in ID order and closes with Stop, so VMHost.Write can place several of
    /// these one after another inside a list.
    /// </summary>
    public void Write(TProtocol oprot) {
      oprot.IncrementRecursionDepth();
      try
      {
        TStruct struc = new TStruct("VMHostStroage");
        oprot.WriteStructBegin(struc);
        TField field = new TField();
        if (StrName != null && __isset.strName) {
          field.Name = "strName";
          field.Type = TType.String;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrName);
          oprot.WriteFieldEnd();
        }
        if (StrPath != null && __isset.strPath) {
          field.Name = "strPath";
          field.Type = TType.String;
          field.ID = 2;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrPath);
          oprot.WriteFieldEnd();
        }
        // Both sizes are written whenever their flags are set, even when the value is 0 or
        // negative, since no range is checked.
        if (__isset.llSizeTotal) {
          field.Name = "llSizeTotal";
          field.Type = TType.I64;
          field.ID = 3;
          oprot.WriteFieldBegin(field);
          oprot.WriteI64(LlSizeTotal);
          oprot.WriteFieldEnd();
        }
        if (__isset.llSizeUsed) {
          field.Name = "llSizeUsed";
          field.Type = TType.I64;
          field.ID = 4;
          oprot.WriteFieldBegin(field);
          oprot.WriteI64(LlSizeUsed);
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
    /// Prints set fields inside "VMHostStroage(...)"; with only StrName "a" and LlSizeUsed 7 set
    /// the text is "VMHostStroage(StrName: a, LlSizeUsed: 7)".
    /// </summary>
    public override string ToString() {
      StringBuilder __sb = new StringBuilder("VMHostStroage(");
      bool __first = true;
      if (StrName != null && __isset.strName) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrName: ");
        __sb.Append(StrName);
      }
      if (StrPath != null && __isset.strPath) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrPath: ");
        __sb.Append(StrPath);
      }
      if (__isset.llSizeTotal) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("LlSizeTotal: ");
        __sb.Append(LlSizeTotal);
      }
      if (__isset.llSizeUsed) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("LlSizeUsed: ");
        __sb.Append(LlSizeUsed);
      }
      __sb.Append(")");
      return __sb.ToString();
    }

  }

}
