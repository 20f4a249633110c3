/*
 * Wraps a BackupStorage record together with two strings, StrAuthUser and StrAuthPass, for Thrift
 * transfer, with the record nested as a struct under field 1. Read builds a new BackupStorage and
 * hands it the same protocol, Write calls the nested Write between the field's begin and end, and
 * ToString splices in the nested ToString. Each method therefore leaves the inner record's own
 * fields to BackupStorage. The flags in __isset follow the same setter-driven rule as the nested
 * type.
 */
using System;
using Thrift.Protocol;

namespace RPC.DAO
{
  [Serializable]
  public class BackupStorageNAS : TBase
  {
    private BackupStorage _baseInfo;
    private string _strAuthUser;
    private string _strAuthPass;

    /// <summary>
    /// The setter stores the reference it is given and flags field 1. Later changes to that
    /// BackupStorage object therefore show up in the next Write.
    /// </summary>
    public BackupStorage BaseInfo
    {
      get
      {
        return this._baseInfo;
      }
      set
      {
        this.__isset.baseInfo = true;
        this._baseInfo = value;
      }
    }

    public string StrAuthUser
    {
      get
      {
        return this._strAuthUser;
      }
      set
      {
        this.__isset.strAuthUser = true;
        this._strAuthUser = value;
      }
    }

    public string StrAuthPass
    {
      get
      {
        return this._strAuthPass;
      }
      set
      {
        this.__isset.strAuthPass = true;
        this._strAuthPass = value;
      }
    }

    public BackupStorageNAS.Isset __isset;

    [Serializable]
    public struct Isset
    {
      public bool baseInfo;
      public bool strAuthUser;
      public bool strAuthPass;
    }

    public BackupStorageNAS()
    {
    }

    public void Read(TProtocol iprot)
    {
      iprot.IncrementRecursionDepth();
      try
      {
        TField field;
        iprot.ReadStructBegin();
        while (true)
        {
          field = iprot.ReadFieldBegin();
          if (field.Type == TType.Stop)
          {
            break;
          }
          switch (field.ID)
          {
            case 1:
              // A fresh BackupStorage is built each time field 1 arrives. A repeated field 1
              // replaces the earlier object, and a reused instance's old record is not merged with
              // the new one.
              if (field.Type == TType.Struct)
              {
                this.BaseInfo = new BackupStorage();
                // The nested Read consumes the inner struct up to and including its Stop, which
                // leaves the stream where this field's ReadFieldEnd expects it.
                this.BaseInfo.Read(iprot);
              }
              else
              {
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 2:
              if (field.Type == TType.String)
              {
                this.StrAuthUser = iprot.ReadString();
              }
              else
              {
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 3:
              if (field.Type == TType.String)
              {
                this.StrAuthPass = iprot.ReadString();
              }
              else
              {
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
        return;
      }
      finally
      {
        iprot.DecrementRecursionDepth();
      }
    }

    public void Write(TProtocol oprot)
    {
      oprot.IncrementRecursionDepth();
      try
      {
        TStruct tstruct = new TStruct("BackupStorageNAS");
        oprot.WriteStructBegin(tstruct);
        TField field = default(TField);
        // A null BaseInfo is left out even when its flag is up, the same as a null string.
        if (this.BaseInfo != null && this.__isset.baseInfo)
        {
          field.Name = "baseInfo";
          field.Type = TType.Struct;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          // Written between this field's begin and end. The nested call raises the protocol depth
          // one more level.
          this.BaseInfo.Write(oprot);
          oprot.WriteFieldEnd();
        }
        if (this.StrAuthUser != null && this.__isset.strAuthUser)
        {
          field.Name = "strAuthUser";
          field.Type = TType.String;
          field.ID = 2;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(this.StrAuthUser);
          oprot.WriteFieldEnd();
        }
        if (this.StrAuthPass != null && this.__isset.strAuthPass)
        {
          field.Name = "strAuthPass";
          field.Type = TType.String;
          field.ID = 3;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(this.StrAuthPass);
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

    public override string ToString()
    {
      var stringBuilder = new System.Text.StringBuilder("BackupStorageNAS(");
      bool flag = true;
      if (this.BaseInfo != null && this.__isset.baseInfo)
      {
        if (!flag)
        {
          stringBuilder.Append(", ");
        }
        flag = false;
        stringBuilder.Append("BaseInfo: ");
        // Embeds the nested text, for example "BackupStorageNAS(BaseInfo: BackupStorage(StrName:
        // a), StrAuthUser: b)".
        stringBuilder.Append(this.BaseInfo == null ? "<null>" : this.BaseInfo.ToString());
      }
      if (this.StrAuthUser != null && this.__isset.strAuthUser)
      {
        if (!flag)
        {
          stringBuilder.Append(", ");
        }
        flag = false;
        stringBuilder.Append("StrAuthUser: ");
        stringBuilder.Append(this.StrAuthUser);
      }
      if (this.StrAuthPass != null && this.__isset.strAuthPass)
      {
        if (!flag)
        {
          stringBuilder.Append(", ");
        }
        flag = false;
        stringBuilder.Append("StrAuthPass: ");
        stringBuilder.Append(this.StrAuthPass);
      }
      stringBuilder.Append(")");
      return stringBuilder.ToString();
    }
  }
}
