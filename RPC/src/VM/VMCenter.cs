/*
 * Moves a description of a managing server or standalone host across a Thrift protocol. It carries
 * a common header, connection details, identity, version and license strings, a flag for the
 * server kind, a device type and the list of hosts beneath it. Read fills the twelve properties by
 * field ID until the stop marker, and Write emits them in ascending ID order. The header and each
 * host are delegated to their own Read and Write, so one call can carry a whole tree of hosts and
 * their contents.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Thrift;
using Thrift.Protocol;

namespace RPC.VM
{

/// <summary>
/// A vCenter or standalone host with its hosts.
/// </summary>
[Serializable]
public partial class VMCenter : TBase
{
  public RPC.CMN.RpcHeader Header { get; set; }
  public string StrIP { get; set; }
  public int IPort { get; set; }
  public string StrUserName { get; set; }
  public string StrPassword { get; set; }
  public string StrUuid { get; set; }
  public string StrName { get; set; }
  public string StrVersion { get; set; }
  public string StrLicense { get; set; }
  public bool BIsVCenter { get; set; }
  public int IDeviceType { get; set; }
  public List<VMHost> VecHosts { get; set; }

  public VMCenter() {
  }

  public void Read (TProtocol iprot)
  {
    // Because hosts and the header are read through their own Read calls, nesting grows with the
    // tree. The depth raised here lets the protocol enforce its nesting limit, and the finally
    // block restores the count even when a nested read throws.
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
        // Fields are matched by ID, not by position, so a reader accepts them in any order, and a
        // later duplicate wins.
        switch (field.ID)
        {
          case 1:
            if (field.Type == TType.Struct) {
              // The header object is created only when field 1 arrives with the struct type.
              // Otherwise Header stays null after Read.
              Header = new RPC.CMN.RpcHeader();
              Header.Read(iprot);
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 2:
            // A string field sent with any other wire type is skipped, leaving the property
            // unchanged. The same holds for each case here.
            if (field.Type == TType.String) {
              StrIP = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 3:
            if (field.Type == TType.I32) {
              IPort = iprot.ReadI32();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 4:
            if (field.Type == TType.String) {
              StrUserName = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 5:
            if (field.Type == TType.String) {
              StrPassword = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 6:
            if (field.Type == TType.String) {
              StrUuid = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 7:
            if (field.Type == TType.String) {
              StrName = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 8:
            if (field.Type == TType.String) {
              StrVersion = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 9:
            if (field.Type == TType.String) {
              StrLicense = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 10:
            if (field.Type == TType.Bool) {
              BIsVCenter = iprot.ReadBool();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 11:
            if (field.Type == TType.I32) {
              IDeviceType = iprot.ReadI32();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 12:
            if (field.Type == TType.List) {
              {
                // Each host element is a full nested struct. For example, a header of Struct with
                // count 2 creates and reads two VMHost objects in order, then closes the list.
                VecHosts = new List<VMHost>();
                TList _list0 = iprot.ReadListBegin();
                for( int _i0 = 0; _i0 < _list0.Count; ++_i0)
                {
                  VMHost _elem0 = new VMHost();
                  _elem0.Read(iprot);
                  VecHosts.Add(_elem0);
                }
                iprot.ReadListEnd();
              }
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          // Unrecognized IDs are skipped by their wire type, so a stream with extra fields still
          // parses.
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

  public void Write(TProtocol oprot) {
    oprot.IncrementRecursionDepth();
    try
    {
      TStruct struc = new TStruct("VMCenter");
      oprot.WriteStructBegin(struc);
      // A single TField is reused and fully reset by each block before it is written.
      TField field = new TField();
      // Reference-typed properties are written only when non-null, so a reader keeps null for any
      // that were omitted.
      if (Header != null) {
        field.Name = "header";
        field.Type = TType.Struct;
        field.ID = 1;
        oprot.WriteFieldBegin(field);
        Header.Write(oprot);
        oprot.WriteFieldEnd();
      }
      if (StrIP != null) {
        field.Name = "strIP";
        field.Type = TType.String;
        field.ID = 2;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrIP);
        oprot.WriteFieldEnd();
      }
      // IPort is always written. A never-set port goes out as 0.
      field.Name = "iPort";
      field.Type = TType.I32;
      field.ID = 3;
      oprot.WriteFieldBegin(field);
      oprot.WriteI32(IPort);
      oprot.WriteFieldEnd();
      if (StrUserName != null) {
        field.Name = "strUserName";
        field.Type = TType.String;
        field.ID = 4;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrUserName);
        oprot.WriteFieldEnd();
      }
      if (StrPassword != null) {
        field.Name = "strPassword";
        field.Type = TType.String;
        field.ID = 5;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrPassword);
        oprot.WriteFieldEnd();
      }
      if (StrUuid != null) {
        field.Name = "strUuid";
        field.Type = TType.String;
        field.ID = 6;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrUuid);
        oprot.WriteFieldEnd();
      }
      if (StrName != null) {
        field.Name = "strName";
        field.Type = TType.String;
        field.ID = 7;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrName);
        oprot.WriteFieldEnd();
      }
      if (StrVersion != null) {
        field.Name = "strVersion";
        field.Type = TType.String;
        field.ID = 8;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrVersion);
        oprot.WriteFieldEnd();
      }
      if (StrLicense != null) {
        field.Name = "strLicense";
        field.Type = TType.String;
        field.ID = 9;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrLicense);
        oprot.WriteFieldEnd();
      }
      // BIsVCenter and IDeviceType are value types and are sent unconditionally, so an untouched
      // instance transmits false and 0.
      field.Name = "bIsVCenter";
      field.Type = TType.Bool;
      field.ID = 10;
      oprot.WriteFieldBegin(field);
      oprot.WriteBool(BIsVCenter);
      oprot.WriteFieldEnd();
      field.Name = "iDeviceType";
      field.Type = TType.I32;
      field.ID = 11;
      oprot.WriteFieldBegin(field);
      oprot.WriteI32(IDeviceType);
      oprot.WriteFieldEnd();
      if (VecHosts != null) {
        field.Name = "vecHosts";
        field.Type = TType.List;
        field.ID = 12;
        oprot.WriteFieldBegin(field);
        {
          // The list header carries the Struct element type and the count, followed by each host's
          // own encoding. An empty list writes count 0 and reads back as an empty list, not null.
          oprot.WriteListBegin(new TList(TType.Struct, VecHosts.Count));
          foreach (VMHost _iter1 in VecHosts)
          {
            _iter1.Write(oprot);
          }
          oprot.WriteListEnd();
        }
        oprot.WriteFieldEnd();
      }
      // The stop marker ends the reader's field loop for this struct.
      oprot.WriteFieldStop();
      oprot.WriteStructEnd();
    }
    finally
    {
      oprot.DecrementRecursionDepth();
    }
  }

  public override string ToString() {
    StringBuilder __sb = new StringBuilder("VMCenter(");
    __sb.Append("Header: ");
    // The header prints through its own ToString, or as <null> when absent.
    __sb.Append(Header== null ? "<null>" : Header.ToString());
    __sb.Append(", StrIP: ");
    __sb.Append(StrIP);
    __sb.Append(", IPort: ");
    __sb.Append(IPort);
    __sb.Append(", StrUserName: ");
    __sb.Append(StrUserName);
    __sb.Append(", StrPassword: ");
    __sb.Append(StrPassword);
    __sb.Append(", StrUuid: ");
    __sb.Append(StrUuid);
    __sb.Append(", StrName: ");
    __sb.Append(StrName);
    __sb.Append(", StrVersion: ");
    __sb.Append(StrVersion);
    __sb.Append(", StrLicense: ");
    __sb.Append(StrLicense);
    __sb.Append(", BIsVCenter: ");
    __sb.Append(BIsVCenter);
    __sb.Append(", IDeviceType: ");
    __sb.Append(IDeviceType);
    __sb.Append(", VecHosts: ");
    // Hosts are joined with ", " inside braces, using each VMHost's own ToString, so nested
    // machines and datastores appear inline.
    __sb.Append(VecHosts == null ? "<null>" : "{" + string.Join(", ", VecHosts) + "}");
    __sb.Append(")");
    return __sb.ToString();
  }

}
}
