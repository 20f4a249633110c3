using System;
using System.Text;
using Thrift.Protocol;

namespace RPC.VM
{

/**
 * <pre>
 * 磁盘信息
 * </pre>
 */
#if !SILVERLIGHT && !NETFX_CORE
[Serializable]
#endif
public class VMDisk : TBase
{
  private string _strUuid;
  private string _strName;
  private string _strStoragePath;
  private int _iChannel;
  private long _llSizeAlloc;
  private long _llSizeReal;

  /// <summary>
  /// 虚拟磁盘唯一ID
  /// </summary>
  public string StrUuid
  {
    get
    {
      return _strUuid;
    }
    set
    {
      __isset.strUuid = true;
      this._strUuid = value;
    }
  }

  /// <summary>
  /// 虚拟磁盘名称
  /// </summary>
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

  /// <summary>
  /// 虚拟磁盘所在存储路径名称
  /// </summary>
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

  /// <summary>
  /// 虚拟磁盘挂载虚拟机通道号
  /// </summary>
  public int IChannel
  {
    get
    {
      return _iChannel;
    }
    set
    {
      __isset.iChannel = true;
      this._iChannel = value;
    }
  }

  /// <summary>
  /// 虚拟磁盘分配空间
  /// </summary>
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

  /// <summary>
  /// 虚拟磁盘实际使用空间
  /// </summary>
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


  public Isset __isset;
#if !SILVERLIGHT && !NETFX_CORE
  [Serializable]
#endif
  public struct Isset {
    public bool strUuid;
    public bool strName;
    public bool strStoragePath;
    public bool iChannel;
    public bool llSizeAlloc;
    public bool llSizeReal;
  }

  public VMDisk() {
  }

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
              StrStoragePath = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 4:
            if (field.Type == TType.I32) {
              IChannel = iprot.ReadI32();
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
      TStruct struc = new TStruct("VMDisk");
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
      if (StrStoragePath != null && __isset.strStoragePath) {
        field.Name = "strStoragePath";
        field.Type = TType.String;
        field.ID = 3;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrStoragePath);
        oprot.WriteFieldEnd();
      }
      if (__isset.iChannel) {
        field.Name = "iChannel";
        field.Type = TType.I32;
        field.ID = 4;
        oprot.WriteFieldBegin(field);
        oprot.WriteI32(IChannel);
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
      oprot.WriteFieldStop();
      oprot.WriteStructEnd();
    }
    finally
    {
      oprot.DecrementRecursionDepth();
    }
  }

  public override string ToString() {
    StringBuilder __sb = new StringBuilder("VMDisk(");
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
}
