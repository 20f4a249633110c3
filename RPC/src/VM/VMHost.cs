/*
 * Moves one host across a Thrift protocol: its address, name, identifier, device type, version and
 * license strings, the machines on it and its datastores. Read fills the nine properties by field
 * ID until the stop marker. Write emits them in ascending ID order and sends the device type
 * unconditionally. Both lists delegate each element to VMMachine or VMHostStroage for their own
 * encoding, and this struct can itself sit in a list of hosts one level up.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Thrift;
using Thrift.Protocol;

namespace RPC.VM
{

/// <summary>
/// One host and its VMs and datastores.
/// </summary>
[Serializable]
public partial class VMHost : TBase
{
  public string StrIP { get; set; }
  public string StrName { get; set; }
  public string StrUuid { get; set; }
  public int IDeviceType { get; set; }
  public string StrVersion { get; set; }
  public string StrVersionDisplay { get; set; }
  public string StrLicense { get; set; }
  public List<VMMachine> VecMachines { get; set; }
  public List<VMHostStroage> VecStorages { get; set; }

  public VMHost() {
  }

  public void Read (TProtocol iprot)
  {
    // Depth is raised before the nested list elements are read, so their structs count against the
    // protocol's nesting limit. The finally block restores the count on every exit.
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
        // Matching on ID lets fields arrive in any order. A repeated ID replaces the earlier
        // value, and a repeated list field discards the earlier list.
        switch (field.ID)
        {
          case 1:
            // A mismatched wire type is skipped rather than misread, and the property keeps its
            // prior value. This applies to every case here.
            if (field.Type == TType.String) {
              StrIP = iprot.ReadString();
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
              StrUuid = iprot.ReadString();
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
            if (field.Type == TType.String) {
              StrVersion = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 6:
            if (field.Type == TType.String) {
              StrVersionDisplay = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 7:
            if (field.Type == TType.String) {
              StrLicense = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 8:
            if (field.Type == TType.List) {
              {
                // The machine list is rebuilt from scratch with the element count taken from the
                // list header. A count of zero or below leaves it empty.
                VecMachines = new List<VMMachine>();
                TList _list0 = iprot.ReadListBegin();
                for( int _i0 = 0; _i0 < _list0.Count; ++_i0)
                {
                  VMMachine _elem0 = new VMMachine();
                  _elem0.Read(iprot);
                  VecMachines.Add(_elem0);
                }
                iprot.ReadListEnd();
              }
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 9:
            if (field.Type == TType.List) {
              {
                VecStorages = new List<VMHostStroage>();
                // The second list uses its own header variable. Its count is independent of the
                // machine list's count.
                TList _list1 = iprot.ReadListBegin();
                for( int _i1 = 0; _i1 < _list1.Count; ++_i1)
                {
                  VMHostStroage _elem1 = new VMHostStroage();
                  _elem1.Read(iprot);
                  VecStorages.Add(_elem1);
                }
                iprot.ReadListEnd();
              }
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          // Unknown IDs are skipped by type so the next header is read from the right position.
          default: 
            TProtocolUtil.Skip(iprot, field.Type);
            break;
        }
        // This is called after every field, skipped ones included, to keep the protocol's framing
        // matched.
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
      TStruct struc = new TStruct("VMHost");
      oprot.WriteStructBegin(struc);
      // One TField is reused, and each block sets name, type and ID before writing its header.
      TField field = new TField();
      if (StrIP != null) {
        field.Name = "strIP";
        field.Type = TType.String;
        field.ID = 1;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrIP);
        oprot.WriteFieldEnd();
      }
      if (StrName != null) {
        field.Name = "strName";
        field.Type = TType.String;
        field.ID = 2;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrName);
        oprot.WriteFieldEnd();
      }
      if (StrUuid != null) {
        field.Name = "strUuid";
        field.Type = TType.String;
        field.ID = 3;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrUuid);
        oprot.WriteFieldEnd();
      }
      // IDeviceType is a value type and always goes out. An unset value is sent as 0.
      field.Name = "iDeviceType";
      field.Type = TType.I32;
      field.ID = 4;
      oprot.WriteFieldBegin(field);
      oprot.WriteI32(IDeviceType);
      oprot.WriteFieldEnd();
      if (StrVersion != null) {
        field.Name = "strVersion";
        field.Type = TType.String;
        field.ID = 5;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrVersion);
        oprot.WriteFieldEnd();
      }
      if (StrVersionDisplay != null) {
        field.Name = "strVersionDisplay";
        field.Type = TType.String;
        field.ID = 6;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrVersionDisplay);
        oprot.WriteFieldEnd();
      }
      if (StrLicense != null) {
        field.Name = "strLicense";
        field.Type = TType.String;
        field.ID = 7;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrLicense);
        oprot.WriteFieldEnd();
      }
      // Lists are written only when non-null. An empty list still sends a header with count 0, so
      // the reader builds an empty list instead of leaving null.
      if (VecMachines != null) {
        field.Name = "vecMachines";
        field.Type = TType.List;
        field.ID = 8;
        oprot.WriteFieldBegin(field);
        {
          // The header declares Struct elements and the count. For example, three machines write
          // Struct with count 3, then three nested encodings.
          oprot.WriteListBegin(new TList(TType.Struct, VecMachines.Count));
          foreach (VMMachine _iter2 in VecMachines)
          {
            _iter2.Write(oprot);
          }
          oprot.WriteListEnd();
        }
        oprot.WriteFieldEnd();
      }
      if (VecStorages != null) {
        field.Name = "vecStorages";
        field.Type = TType.List;
        field.ID = 9;
        oprot.WriteFieldBegin(field);
        {
          oprot.WriteListBegin(new TList(TType.Struct, VecStorages.Count));
          foreach (VMHostStroage _iter3 in VecStorages)
          {
            _iter3.Write(oprot);
          }
          oprot.WriteListEnd();
        }
        oprot.WriteFieldEnd();
      }
      // The stop marker ends the reader's field loop.
      oprot.WriteFieldStop();
      oprot.WriteStructEnd();
    }
    finally
    {
      oprot.DecrementRecursionDepth();
    }
  }

  public override string ToString() {
    StringBuilder __sb = new StringBuilder("VMHost(");
    __sb.Append("StrIP: ");
    __sb.Append(StrIP);
    __sb.Append(", StrName: ");
    __sb.Append(StrName);
    __sb.Append(", StrUuid: ");
    __sb.Append(StrUuid);
    __sb.Append(", IDeviceType: ");
    __sb.Append(IDeviceType);
    __sb.Append(", StrVersion: ");
    __sb.Append(StrVersion);
    __sb.Append(", StrVersionDisplay: ");
    __sb.Append(StrVersionDisplay);
    __sb.Append(", StrLicense: ");
    __sb.Append(StrLicense);
    __sb.Append(", VecMachines: ");
    // A null list prints as <null> and an empty one as {}. Elements print through their own
    // ToString, joined with ", ".
    __sb.Append(VecMachines == null ? "<null>" : "{" + string.Join(", ", VecMachines) + "}");
    __sb.Append(", VecStorages: ");
    __sb.Append(VecStorages == null ? "<null>" : "{" + string.Join(", ", VecStorages) + "}");
    __sb.Append(")");
    return __sb.ToString();
  }

}
}
