using System;
using System.Collections.Generic;
using System.Text;
using Thrift.Protocol;
using RPC.CMN;

namespace RPC.VM
{

/// <summary>
/// 加速恢复任务参数
/// </summary>
#if !SILVERLIGHT && !NETFX_CORE
[Serializable]
#endif
public class VMFastRestoreExecParam : TBase
{
  private long _iStartTime;

  public RpcHeader Header { get; set; }

  public List<VMFastRestoreMachineExecItem> ListVMs { get; set; }

  public long IStartTime
  {
    get
    {
      return _iStartTime;
    }
    set
    {
      __isset.iStartTime = true;
      this._iStartTime = value;
    }
  }


  public Isset __isset;
#if !SILVERLIGHT && !NETFX_CORE
  [Serializable]
#endif
  public struct Isset {
    public bool iStartTime;
  }

  public VMFastRestoreExecParam() {
  }

  public VMFastRestoreExecParam(RpcHeader header, List<VMFastRestoreMachineExecItem> listVMs) : this() {
    this.Header = header;
    this.ListVMs = listVMs;
  }

  public void Read (TProtocol iprot)
  {
    iprot.IncrementRecursionDepth();
    try
    {
      bool isset_header = false;
      bool isset_listVMs = false;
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
            if (field.Type == TType.Struct) {
              Header = new RpcHeader();
              Header.Read(iprot);
              isset_header = true;
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 2:
            if (field.Type == TType.List) {
              {
                ListVMs = new List<VMFastRestoreMachineExecItem>();
                TList _list68 = iprot.ReadListBegin();
                for( int _i69 = 0; _i69 < _list68.Count; ++_i69)
                {
                  VMFastRestoreMachineExecItem _elem70 = new VMFastRestoreMachineExecItem();
                  _elem70.Read(iprot);
                  ListVMs.Add(_elem70);
                }
                iprot.ReadListEnd();
              }
              isset_listVMs = true;
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 3:
            if (field.Type == TType.I64) {
              IStartTime = iprot.ReadI64();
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
      if (!isset_header)
        throw new TProtocolException(TProtocolException.INVALID_DATA, "required field Header not set");
      if (!isset_listVMs)
        throw new TProtocolException(TProtocolException.INVALID_DATA, "required field ListVMs not set");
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
      TStruct struc = new TStruct("VMFastRestoreExecParam");
      oprot.WriteStructBegin(struc);
      TField field = new TField();
      if (Header == null)
        throw new TProtocolException(TProtocolException.INVALID_DATA, "required field Header not set");
      field.Name = "header";
      field.Type = TType.Struct;
      field.ID = 1;
      oprot.WriteFieldBegin(field);
      Header.Write(oprot);
      oprot.WriteFieldEnd();
      if (ListVMs == null)
        throw new TProtocolException(TProtocolException.INVALID_DATA, "required field ListVMs not set");
      field.Name = "listVMs";
      field.Type = TType.List;
      field.ID = 2;
      oprot.WriteFieldBegin(field);
      {
        oprot.WriteListBegin(new TList(TType.Struct, ListVMs.Count));
        foreach (VMFastRestoreMachineExecItem _iter71 in ListVMs)
        {
          _iter71.Write(oprot);
        }
        oprot.WriteListEnd();
      }
      oprot.WriteFieldEnd();
      if (__isset.iStartTime) {
        field.Name = "iStartTime";
        field.Type = TType.I64;
        field.ID = 3;
        oprot.WriteFieldBegin(field);
        oprot.WriteI64(IStartTime);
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

  public override string ToString() {
    StringBuilder __sb = new StringBuilder("VMFastRestoreExecParam(");
    __sb.Append(", Header: ");
    __sb.Append(Header== null ? "<null>" : Header.ToString());
    __sb.Append(", ListVMs: ");
    __sb.Append(ListVMs);
    if (__isset.iStartTime) {
      __sb.Append(", IStartTime: ");
      __sb.Append(IStartTime);
    }
    __sb.Append(")");
    return __sb.ToString();
  }

}
}
