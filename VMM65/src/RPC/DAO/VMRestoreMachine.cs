/*
 * Carries the parameters of a restore request (source and target identifiers, a new name, a
 * storage path and a list of disk identifier strings) across a Thrift protocol stream. Property
 * setters raise flags in __isset, and Write and ToString include a field only when its flag is set
 * and, for these reference types, its value is not null. Read matches incoming fields by ID, skips
 * unknown or mistyped ones, and assigns through the setters. Unlike the machine record, the list
 * holds plain strings, so no nested struct reader is involved.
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
  /// <summary>VMRestoreMachine</summary>
  [Serializable]
  public class VMRestoreMachine : TBase
  {
    /// <summary>
    /// Backing fields; writing them directly skips the __isset flags, so Write would leave such
    /// values out.
    /// </summary>
    private string _strUuidSrc;
    private string _strUuidVcenter;
    private string _strUuidVhost;
    private string _strNewName;
    private string _strStoragePath;
    /// <summary>
    /// Disk identifiers as strings; Read builds a fresh list each time field 6 is present.
    /// </summary>
    private List<string> _vecDiskUuids;

    public string StrUuidSrc
    {
      get
      {
        return _strUuidSrc;
      }
      set
      {
        // The flag is raised even for null, but a null value is still left out of Write and
        // ToString.
        __isset.strUuidSrc = true;
        this._strUuidSrc = value;
      }
    }

    public string StrUuidVcenter
    {
      get
      {
        return _strUuidVcenter;
      }
      set
      {
        __isset.strUuidVcenter = true;
        this._strUuidVcenter = value;
      }
    }

    public string StrUuidVhost
    {
      get
      {
        return _strUuidVhost;
      }
      set
      {
        __isset.strUuidVhost = true;
        this._strUuidVhost = value;
      }
    }

    public string StrNewName
    {
      get
      {
        return _strNewName;
      }
      set
      {
        __isset.strNewName = true;
        this._strNewName = value;
      }
    }

    public string StrStoragePath
    {
      get
      {
        return _strStoragePath;
      }
      set
      {
        __isset.strStoragePath = true;
        this._strStoragePath = value;
      }
    }

    public List<string> VecDiskUuids
    {
      get
      {
        return _vecDiskUuids;
      }
      set
      {
        __isset.vecDiskUuids = true;
        this._vecDiskUuids = value;
      }
    }


    /// <summary>
    /// Public and all false on a new instance; clearing a flag removes that field from Write
    /// without changing the stored value.
    /// </summary>
    public Isset __isset;
    [Serializable]
    public struct Isset {
      public bool strUuidSrc;
      public bool strUuidVcenter;
      public bool strUuidVhost;
      public bool strNewName;
      public bool strStoragePath;
      public bool vecDiskUuids;
    }

    public VMRestoreMachine() {
    }

    /// <summary>
    /// Reads until the stop marker, mapping IDs 1 to 6 onto the properties. Values not present in
    /// the stream keep whatever the instance already held.
    /// </summary>
    public void Read (TProtocol iprot)
    {
      // Increment and finally-block decrement keep the protocol's depth counter balanced even if
      // reading fails.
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
              // A field with the right ID but the wrong wire type is skipped and leaves the
              // current value and flag alone.
              if (field.Type == TType.String) {
                StrUuidSrc = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 2:
              if (field.Type == TType.String) {
                StrUuidVcenter = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 3:
              if (field.Type == TType.String) {
                StrUuidVhost = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 4:
              if (field.Type == TType.String) {
                StrNewName = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 5:
              if (field.Type == TType.String) {
                StrStoragePath = iprot.ReadString();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 6:
              if (field.Type == TType.List) {
                {
                  // Replaces any earlier list; a zero-length list on the wire still leaves a
                  // flagged, empty list.
                  VecDiskUuids = new List<string>();
                  TList _list23 = iprot.ReadListBegin();
                  for( int _i24 = 0; _i24 < _list23.Count; ++_i24)
                  {
                    string _elem25;
                    // Each element is read as a string for the count given in the list header; the
                    // element type in the header is not checked.
                    _elem25 = iprot.ReadString();
                    VecDiskUuids.Add(_elem25);
                  }
                  iprot.ReadListEnd();
                }
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            // Unrecognized IDs are skipped, so extra fields in the stream do not stop the read.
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
    /// Writes flagged, non-null fields in ID order 1 to 6, then a stop marker; an untouched
    /// instance produces only an empty struct.
    /// </summary>
    public void Write(TProtocol oprot) {
      oprot.IncrementRecursionDepth();
      try
      {
        TStruct struc = new TStruct("VMRestoreMachine");
        oprot.WriteStructBegin(struc);
        // A single TField is reused and refilled before every WriteFieldBegin.
        TField field = new TField();
        if (StrUuidSrc != null && __isset.strUuidSrc) {
          field.Name = "strUuidSrc";
          field.Type = TType.String;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrUuidSrc);
          oprot.WriteFieldEnd();
        }
        if (StrUuidVcenter != null && __isset.strUuidVcenter) {
          field.Name = "strUuidVcenter";
          field.Type = TType.String;
          field.ID = 2;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrUuidVcenter);
          oprot.WriteFieldEnd();
        }
        if (StrUuidVhost != null && __isset.strUuidVhost) {
          field.Name = "strUuidVhost";
          field.Type = TType.String;
          field.ID = 3;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrUuidVhost);
          oprot.WriteFieldEnd();
        }
        if (StrNewName != null && __isset.strNewName) {
          field.Name = "strNewName";
          field.Type = TType.String;
          field.ID = 4;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrNewName);
          oprot.WriteFieldEnd();
        }
        if (StrStoragePath != null && __isset.strStoragePath) {
          field.Name = "strStoragePath";
          field.Type = TType.String;
          field.ID = 5;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(StrStoragePath);
          oprot.WriteFieldEnd();
        }
        if (VecDiskUuids != null && __isset.vecDiskUuids) {
          field.Name = "vecDiskUuids";
          field.Type = TType.List;
          field.ID = 6;
          oprot.WriteFieldBegin(field);
          {
            // Declares String as the element type and the current count, so the list must not
            // change while it is being written.
            oprot.WriteListBegin(new TList(TType.String, VecDiskUuids.Count));
            foreach (string _iter26 in VecDiskUuids)
            {
              oprot.WriteString(_iter26);
            }
            oprot.WriteListEnd();
          }
          oprot.WriteFieldEnd();
        }
        // Marks the end of fields for the reader's loop.
        oprot.WriteFieldStop();
        oprot.WriteStructEnd();
      }
      finally
      {
        oprot.DecrementRecursionDepth();
      }
    }

    /// <summary>
    /// Shows the same fields Write would send, wrapped in "VMRestoreMachine(...)", with ", "
    /// between them.
    /// </summary>
    public override string ToString() {
      StringBuilder __sb = new StringBuilder("VMRestoreMachine(");
      // Stays true until the first field is appended, which prevents a leading separator.
      bool __first = true;
      if (StrUuidSrc != null && __isset.strUuidSrc) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrUuidSrc: ");
        __sb.Append(StrUuidSrc);
      }
      if (StrUuidVcenter != null && __isset.strUuidVcenter) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrUuidVcenter: ");
        __sb.Append(StrUuidVcenter);
      }
      if (StrUuidVhost != null && __isset.strUuidVhost) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrUuidVhost: ");
        __sb.Append(StrUuidVhost);
      }
      if (StrNewName != null && __isset.strNewName) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrNewName: ");
        __sb.Append(StrNewName);
      }
      if (StrStoragePath != null && __isset.strStoragePath) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("StrStoragePath: ");
        __sb.Append(StrStoragePath);
      }
      if (VecDiskUuids != null && __isset.vecDiskUuids) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("VecDiskUuids: ");
        // Appends the list through its own ToString, not the identifier strings one by one.
        __sb.Append(VecDiskUuids);
      }
      __sb.Append(")");
      return __sb.ToString();
    }

  }

}
