using System;
using System.Text;
using Thrift.Protocol;
using RPC.TASK;

namespace RPC.VM
{

/// <summary>
/// 加速恢复删除加速盘参数
/// </summary>
#if !SILVERLIGHT && !NETFX_CORE
[Serializable]
#endif
public class VMFastRestoreDeleteParam : TBase
{
  private string _strVCenterUuid;
  private string _strName;
  private string _strUuid;
  private string _strVCenterIP;
  private int _iVCenterPort;
  private string _strVCenterUserName;
  private string _strVCenterPassword;
  private string _strVHostIP;
  private bool _bIsHost;
  private TaskStorage _backupStorage;
  private string _strBackupFolder;
  private string _strVMFolder;
  private string _strMountPath;
  private long _iStartTime;

  public string StrVCenterUuid
  {
    get
    {
      return _strVCenterUuid;
    }
    set
    {
      __isset.strVCenterUuid = true;
      this._strVCenterUuid = value;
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

  public string StrVCenterIP
  {
    get
    {
      return _strVCenterIP;
    }
    set
    {
      __isset.strVCenterIP = true;
      this._strVCenterIP = value;
    }
  }

  public int IVCenterPort
  {
    get
    {
      return _iVCenterPort;
    }
    set
    {
      __isset.iVCenterPort = true;
      this._iVCenterPort = value;
    }
  }

  public string StrVCenterUserName
  {
    get
    {
      return _strVCenterUserName;
    }
    set
    {
      __isset.strVCenterUserName = true;
      this._strVCenterUserName = value;
    }
  }

  public string StrVCenterPassword
  {
    get
    {
      return _strVCenterPassword;
    }
    set
    {
      __isset.strVCenterPassword = true;
      this._strVCenterPassword = value;
    }
  }

  public string StrVHostIP
  {
    get
    {
      return _strVHostIP;
    }
    set
    {
      __isset.strVHostIP = true;
      this._strVHostIP = value;
    }
  }

  /// <summary>
  /// 是否为主机
  /// </summary>
  public bool BIsHost
  {
    get
    {
      return _bIsHost;
    }
    set
    {
      __isset.bIsHost = true;
      this._bIsHost = value;
    }
  }


  public TaskStorage BackupStorage
  {
    get
    {
      return _backupStorage;
    }
    set
    {
      __isset.backupStorage = true;
      this._backupStorage = value;
    }
  }

  public string StrBackupFolder
  {
    get
    {
      return _strBackupFolder;
    }
    set
    {
      __isset.strBackupFolder = true;
      this._strBackupFolder = value;
    }
  }

  public string StrVMFolder
  {
    get
    {
      return _strVMFolder;
    }
    set
    {
      __isset.strVMFolder = true;
      this._strVMFolder = value;
    }
  }

  public string StrMountPath
  {
    get
    {
      return _strMountPath;
    }
    set
    {
      __isset.strMountPath = true;
      this._strMountPath = value;
    }
  }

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
    public bool strVCenterUuid;
    public bool strName;
    public bool strUuid;
    public bool strVCenterIP;
    public bool iVCenterPort;
    public bool strVCenterUserName;
    public bool strVCenterPassword;
    public bool strVHostIP;
    public bool bIsHost;
    public bool backupStorage;
    public bool strBackupFolder;
    public bool strVMFolder;
    public bool strMountPath;
    public bool iStartTime;
  }

  public VMFastRestoreDeleteParam() {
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
              StrVCenterUuid = iprot.ReadString();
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
            if (field.Type == TType.String) {
              StrVCenterIP = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 5:
            if (field.Type == TType.I32) {
              IVCenterPort = iprot.ReadI32();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 6:
            if (field.Type == TType.String) {
              StrVCenterUserName = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 7:
            if (field.Type == TType.String) {
              StrVCenterPassword = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 8:
            if (field.Type == TType.String) {
              StrVHostIP = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 9:
            if (field.Type == TType.Bool) {
              BIsHost = iprot.ReadBool();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 10:
            if (field.Type == TType.Struct) {
              BackupStorage = new TaskStorage();
              BackupStorage.Read(iprot);
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 11:
            if (field.Type == TType.String) {
              StrBackupFolder = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 12:
            if (field.Type == TType.String) {
              StrVMFolder = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 13:
            if (field.Type == TType.String) {
              StrMountPath = iprot.ReadString();
            } else { 
              TProtocolUtil.Skip(iprot, field.Type);
            }
            break;
          case 14:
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
      TStruct struc = new TStruct("VMFastRestoreDeleteParam");
      oprot.WriteStructBegin(struc);
      TField field = new TField();
      if (StrVCenterUuid != null && __isset.strVCenterUuid) {
        field.Name = "strVCenterUuid";
        field.Type = TType.String;
        field.ID = 1;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrVCenterUuid);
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
      if (StrUuid != null && __isset.strUuid) {
        field.Name = "strUuid";
        field.Type = TType.String;
        field.ID = 3;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrUuid);
        oprot.WriteFieldEnd();
      }
      if (StrVCenterIP != null && __isset.strVCenterIP) {
        field.Name = "strVCenterIP";
        field.Type = TType.String;
        field.ID = 4;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrVCenterIP);
        oprot.WriteFieldEnd();
      }
      if (__isset.iVCenterPort) {
        field.Name = "iVCenterPort";
        field.Type = TType.I32;
        field.ID = 5;
        oprot.WriteFieldBegin(field);
        oprot.WriteI32(IVCenterPort);
        oprot.WriteFieldEnd();
      }
      if (StrVCenterUserName != null && __isset.strVCenterUserName) {
        field.Name = "strVCenterUserName";
        field.Type = TType.String;
        field.ID = 6;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrVCenterUserName);
        oprot.WriteFieldEnd();
      }
      if (StrVCenterPassword != null && __isset.strVCenterPassword) {
        field.Name = "strVCenterPassword";
        field.Type = TType.String;
        field.ID = 7;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrVCenterPassword);
        oprot.WriteFieldEnd();
      }
      if (StrVHostIP != null && __isset.strVHostIP) {
        field.Name = "strVHostIP";
        field.Type = TType.String;
        field.ID = 8;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrVHostIP);
        oprot.WriteFieldEnd();
      }
      if (__isset.bIsHost) {
        field.Name = "bIsHost";
        field.Type = TType.Bool;
        field.ID = 9;
        oprot.WriteFieldBegin(field);
        oprot.WriteBool(BIsHost);
        oprot.WriteFieldEnd();
      }
      if (BackupStorage != null && __isset.backupStorage) {
        field.Name = "backupStorage";
        field.Type = TType.Struct;
        field.ID = 10;
        oprot.WriteFieldBegin(field);
        BackupStorage.Write(oprot);
        oprot.WriteFieldEnd();
      }
      if (StrBackupFolder != null && __isset.strBackupFolder) {
        field.Name = "strBackupFolder";
        field.Type = TType.String;
        field.ID = 11;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrBackupFolder);
        oprot.WriteFieldEnd();
      }
      if (StrVMFolder != null && __isset.strVMFolder) {
        field.Name = "strVMFolder";
        field.Type = TType.String;
        field.ID = 12;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrVMFolder);
        oprot.WriteFieldEnd();
      }
      if (StrMountPath != null && __isset.strMountPath) {
        field.Name = "strMountPath";
        field.Type = TType.String;
        field.ID = 13;
        oprot.WriteFieldBegin(field);
        oprot.WriteString(StrMountPath);
        oprot.WriteFieldEnd();
      }
      if (__isset.iStartTime) {
        field.Name = "iStartTime";
        field.Type = TType.I64;
        field.ID = 14;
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
    StringBuilder __sb = new StringBuilder("VMFastRestoreDeleteParam(");
    bool __first = true;
    if (StrVCenterUuid != null && __isset.strVCenterUuid) {
      if(!__first) { __sb.Append(", "); }
      __first = false;
      __sb.Append("StrVCenterUuid: ");
      __sb.Append(StrVCenterUuid);
    }
    if (StrName != null && __isset.strName) {
      if(!__first) { __sb.Append(", "); }
      __first = false;
      __sb.Append("StrName: ");
      __sb.Append(StrName);
    }
    if (StrUuid != null && __isset.strUuid) {
      if(!__first) { __sb.Append(", "); }
      __first = false;
      __sb.Append("StrUuid: ");
      __sb.Append(StrUuid);
    }
    if (StrVCenterIP != null && __isset.strVCenterIP) {
      if(!__first) { __sb.Append(", "); }
      __first = false;
      __sb.Append("StrVCenterIP: ");
      __sb.Append(StrVCenterIP);
    }
    if (__isset.iVCenterPort) {
      if(!__first) { __sb.Append(", "); }
      __first = false;
      __sb.Append("IVCenterPort: ");
      __sb.Append(IVCenterPort);
    }
    if (StrVCenterUserName != null && __isset.strVCenterUserName) {
      if(!__first) { __sb.Append(", "); }
      __first = false;
      __sb.Append("StrVCenterUserName: ");
      __sb.Append(StrVCenterUserName);
    }
    if (StrVCenterPassword != null && __isset.strVCenterPassword) {
      if(!__first) { __sb.Append(", "); }
      __first = false;
      __sb.Append("StrVCenterPassword: ");
      __sb.Append(StrVCenterPassword);
    }
    if (StrVHostIP != null && __isset.strVHostIP) {
      if(!__first) { __sb.Append(", "); }
      __first = false;
      __sb.Append("StrVHostIP: ");
      __sb.Append(StrVHostIP);
    }
    if (__isset.bIsHost) {
      if(!__first) { __sb.Append(", "); }
      __first = false;
      __sb.Append("BIsHost: ");
      __sb.Append(BIsHost);
    }
    if (BackupStorage != null && __isset.backupStorage) {
      if(!__first) { __sb.Append(", "); }
      __first = false;
      __sb.Append("BackupStorage: ");
      __sb.Append(BackupStorage== null ? "<null>" : BackupStorage.ToString());
    }
    if (StrBackupFolder != null && __isset.strBackupFolder) {
      if(!__first) { __sb.Append(", "); }
      __first = false;
      __sb.Append("StrBackupFolder: ");
      __sb.Append(StrBackupFolder);
    }
    if (StrVMFolder != null && __isset.strVMFolder) {
      if(!__first) { __sb.Append(", "); }
      __first = false;
      __sb.Append("StrVMFolder: ");
      __sb.Append(StrVMFolder);
    }
    if (StrMountPath != null && __isset.strMountPath) {
      if(!__first) { __sb.Append(", "); }
      __first = false;
      __sb.Append("StrMountPath: ");
      __sb.Append(StrMountPath);
    }
    if (__isset.iStartTime) {
      if(!__first) { __sb.Append(", "); }
      __first = false;
      __sb.Append("IStartTime: ");
      __sb.Append(IStartTime);
    }
    __sb.Append(")");
    return __sb.ToString();
  }

}
}
