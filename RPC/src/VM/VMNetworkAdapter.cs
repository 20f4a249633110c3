/*
 * Carries one virtual network adapter's settings as a Thrift struct: a required string at field ID
 * 1 and five optional VLAN and bandwidth fields at IDs 2 through 6. The optional fields follow the
 * setter-raises-__isset pattern. The required string is a plain property, and Read and Write
 * enforce its presence by throwing TProtocolException. Read parses fields until the stop marker,
 * Write emits the required field first and then each flagged option, and ToString prints the same
 * selection.
 */
using System;
using System.Text;
using Thrift;
using Thrift.Collections;
using Thrift.Protocol;
using Thrift.Transport;

namespace RPC.VM
{
  [Serializable]
  public class VMNetworkAdapter : TBase
  {
    private bool _isEnableVLAN;
    private int _vlanID;
    private bool _isEnableBW;
    private int _minBWBytes;
    private int _maxBWBytre;

    [Serializable]
    public struct Isset {
      public bool isEnableVLAN;
      public bool vlanID;
      public bool isEnableBW;
      public bool minBWBytes;
      public bool maxBWBytre;
    }

    public Isset __isset;

    /// <summary>
    /// Has no __isset flag; on Write, presence means non-null, and on Read it means field 1 arrived
    /// with string type.
    /// </summary>
    public string ConnectedVSwitchUuid { get; set; }

    public bool IsEnableVLAN
    {
      get
      {
        return _isEnableVLAN;
      }
      set
      {
        __isset.isEnableVLAN = true;
        this._isEnableVLAN = value;
      }
    }

    public int VlanID
    {
      get
      {
        return _vlanID;
      }
      set
      {
        __isset.vlanID = true;
        this._vlanID = value;
      }
    }

    public bool IsEnableBW
    {
      get
      {
        return _isEnableBW;
      }
      set
      {
        __isset.isEnableBW = true;
        this._isEnableBW = value;
      }
    }

    public int MinBWBytes
    {
      get
      {
        return _minBWBytes;
      }
      set
      {
        __isset.minBWBytes = true;
        this._minBWBytes = value;
      }
    }

    public int MaxBWBytre
    {
      get
      {
        return _maxBWBytre;
      }
      set
      {
        __isset.maxBWBytre = true;
        this._maxBWBytre = value;
      }
    }

    public VMNetworkAdapter() {
    }

    /// <summary>
    /// Supplies the required field up front so the instance can be written without further setup.
    /// </summary>
    public VMNetworkAdapter(string connectedVSwitchUuid) : this() {
      this.ConnectedVSwitchUuid = connectedVSwitchUuid;
    }

    public void Read (TProtocol iprot)
    {
      // Balanced by the decrement in finally, including when the required-field check below
      // throws.
      iprot.IncrementRecursionDepth();
      try
      {
        // Tracks the required field for this call only; a value assigned before Read does not
        // count, so reading data without field 1 throws even if ConnectedVSwitchUuid was already
        // set.
        bool isset_strConnectedVSwitchUuid = false;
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
              // A field 1 of the wrong type is skipped and leaves the local flag false, which ends
              // in the same exception as a missing field.
              if (field.Type == TType.String) {
                ConnectedVSwitchUuid = iprot.ReadString();
                isset_strConnectedVSwitchUuid = true;
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 2:
              if (field.Type == TType.Bool) {
                IsEnableVLAN = iprot.ReadBool();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 3:
              if (field.Type == TType.I32) {
                VlanID = iprot.ReadI32();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 4:
              if (field.Type == TType.Bool) {
                IsEnableBW = iprot.ReadBool();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 5:
              if (field.Type == TType.I32) {
                MinBWBytes = iprot.ReadI32();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 6:
              if (field.Type == TType.I32) {
                MaxBWBytre = iprot.ReadI32();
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
        // Checked only after the whole struct is consumed, so the optional fields read before it
        // have already been assigned when the exception is raised.
        if (!isset_strConnectedVSwitchUuid) throw new TProtocolException(TProtocolException.INVALID_DATA, "required field ConnectedVSwitchUuid not set");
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
        TStruct struc = new TStruct("VMNetworkAdapter");
        oprot.WriteStructBegin(struc);
        TField field = new TField();
        // Null stops the write with TProtocolException; an empty string passes and is written as
        // field 1.
        if (ConnectedVSwitchUuid == null) throw new TProtocolException(TProtocolException.INVALID_DATA, "required field ConnectedVSwitchUuid not set");
        field.Name = "connectedVSwitchUuid";
        field.Type = TType.String;
        field.ID = 1;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(ConnectedVSwitchUuid);
        oprot.WriteFieldEnd();
        // Optional fields depend only on their flag, so IsEnableVLAN = false set explicitly is
        // written, while a never-set one is omitted.
        if (__isset.isEnableVLAN) {
          field.Name = "isEnableVLAN";
          field.Type = TType.Bool;
          field.ID = 2;
          oprot.WriteFieldBegin(field);
          oprot.WriteBool(IsEnableVLAN);
          oprot.WriteFieldEnd();
        }
        if (__isset.vlanID) {
          field.Name = "vlanID";
          field.Type = TType.I32;
          field.ID = 3;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(VlanID);
          oprot.WriteFieldEnd();
        }
        if (__isset.isEnableBW) {
          field.Name = "isEnableBW";
          field.Type = TType.Bool;
          field.ID = 4;
          oprot.WriteFieldBegin(field);
          oprot.WriteBool(IsEnableBW);
          oprot.WriteFieldEnd();
        }
        if (__isset.minBWBytes) {
          field.Name = "minBWBytes";
          field.Type = TType.I32;
          field.ID = 5;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(MinBWBytes);
          oprot.WriteFieldEnd();
        }
        if (__isset.maxBWBytre) {
          field.Name = "maxBWBytre";
          field.Type = TType.I32;
          field.ID = 6;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(MaxBWBytre);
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
    /// The switch uuid is always printed; when it is null, nothing follows its label. Each flagged
    /// option then follows with its own leading separator.
    /// </summary>
    public override string ToString() {
      StringBuilder __sb = new StringBuilder("VMNetworkAdapter(");
      __sb.Append(", ConnectedVSwitchUuid: ");
      __sb.Append(ConnectedVSwitchUuid);
      if (__isset.isEnableVLAN) {
        __sb.Append(", IsEnableVLAN: ");
        __sb.Append(IsEnableVLAN);
      }
      if (__isset.vlanID) {
        __sb.Append(", VlanID: ");
        __sb.Append(VlanID);
      }
      if (__isset.isEnableBW) {
        __sb.Append(", IsEnableBW: ");
        __sb.Append(IsEnableBW);
      }
      if (__isset.minBWBytes) {
        __sb.Append(", MinBWBytes: ");
        __sb.Append(MinBWBytes);
      }
      if (__isset.maxBWBytre) {
        __sb.Append(", MaxBWBytre: ");
        __sb.Append(MaxBWBytre);
      }
      __sb.Append(")");
      return __sb.ToString();
    }
  }

}
