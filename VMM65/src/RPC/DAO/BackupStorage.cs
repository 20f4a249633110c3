/*
 * Carries one backup storage record over Thrift as eight fields keyed 1 to 8: five strings, an I32
 * type code and two I64 sizes. Property setters raise the matching __isset flag, and Read assigns
 * through those setters, so every field it receives is flagged. Write and ToString share one rule:
 * a string is sent or printed when flagged and not null, and a number whenever it is flagged. The
 * printed text therefore mirrors the encoded fields. The constructor sets nothing, so a fresh
 * instance writes an empty struct, and BackupStorageNAS embeds this type as its field 1.
 */
using System;
using Thrift.Protocol;

namespace RPC.DAO
{
  [Serializable]
  public class BackupStorage : TBase
  {
    private string _strUuid;
    /// <summary>
    /// Any int is accepted here and sent unchanged as I32 under ID 2.
    /// </summary>
    private int _iType;
    private string _strUuidServer;
    private string _strName;
    private string _strUriPath;
    private string _strComment;
    /// <summary>
    /// Sizes are longs and go over the wire as I64. Nothing here relates LlSizeUsed to LlSizeTotal
    /// or checks their sign.
    /// </summary>
    private long _llSizeTotal;
    private long _llSizeUsed;

    /// <summary>
    /// Each setter raises the field's flag even for a null value, and Write still leaves a null
    /// string out.
    /// </summary>
    public string StrUuid
    {
      get
      {
        return this._strUuid;
      }
      set
      {
        this.__isset.strUuid = true;
        this._strUuid = value;
      }
    }

    public int IType
    {
      get
      {
        return this._iType;
      }
      set
      {
        this.__isset.iType = true;
        this._iType = value;
      }
    }

    public string StrUuidServer
    {
      get
      {
        return this._strUuidServer;
      }
      set
      {
        this.__isset.strUuidServer = true;
        this._strUuidServer = value;
      }
    }

    public string StrName
    {
      get
      {
        return this._strName;
      }
      set
      {
        this.__isset.strName = true;
        this._strName = value;
      }
    }

    public string StrUriPath
    {
      get
      {
        return this._strUriPath;
      }
      set
      {
        this.__isset.strUriPath = true;
        this._strUriPath = value;
      }
    }

    public string StrComment
    {
      get
      {
        return this._strComment;
      }
      set
      {
        this.__isset.strComment = true;
        this._strComment = value;
      }
    }

    public long LlSizeTotal
    {
      get
      {
        return this._llSizeTotal;
      }
      set
      {
        this.__isset.llSizeTotal = true;
        this._llSizeTotal = value;
      }
    }

    public long LlSizeUsed
    {
      get
      {
        return this._llSizeUsed;
      }
      set
      {
        this.__isset.llSizeUsed = true;
        this._llSizeUsed = value;
      }
    }

    /// <summary>
    /// All flags start false. Read and the setters raise them, and nothing in this class lowers
    /// them.
    /// </summary>
    public BackupStorage.Isset __isset;

    [Serializable]
    public struct Isset
    {
      public bool strUuid;
      public bool iType;
      public bool strUuidServer;
      public bool strName;
      public bool strUriPath;
      public bool strComment;
      public bool llSizeTotal;
      public bool llSizeUsed;
    }

    /// <summary>
    /// Leaves every flag lowered, so Write on a fresh instance emits only the struct begin, the
    /// field stop and the struct end.
    /// </summary>
    public BackupStorage()
    {
    }

    public void Read(TProtocol iprot)
    {
      // Depth is counted per struct. When BackupStorageNAS reads this type as its field 1, the
      // count rises twice, once for each level.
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
          // Known IDs are read only with their expected wire type. Any other type, and any unknown
          // ID, is skipped whole so the stream stays aligned.
          switch (field.ID)
          {
            case 1:
              if (field.Type == TType.String)
              {
                this.StrUuid = iprot.ReadString();
              }
              else
              {
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 2:
              if (field.Type == TType.I32)
              {
                this.IType = iprot.ReadI32();
              }
              else
              {
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 3:
              if (field.Type == TType.String)
              {
                this.StrUuidServer = iprot.ReadString();
              }
              else
              {
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 4:
              if (field.Type == TType.String)
              {
                this.StrName = iprot.ReadString();
              }
              else
              {
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 5:
              if (field.Type == TType.String)
              {
                this.StrUriPath = iprot.ReadString();
              }
              else
              {
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 6:
              if (field.Type == TType.String)
              {
                this.StrComment = iprot.ReadString();
              }
              else
              {
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 7:
              // Field 7 must arrive as I64. An I32 sent here is skipped rather than widened, and
              // LlSizeTotal keeps its old value and flag.
              if (field.Type == TType.I64)
              {
                this.LlSizeTotal = iprot.ReadI64();
              }
              else
              {
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 8:
              if (field.Type == TType.I64)
              {
                this.LlSizeUsed = iprot.ReadI64();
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
          // Paired with ReadFieldBegin for every field that is not Stop.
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
        TStruct tstruct = new TStruct("BackupStorage");
        oprot.WriteStructBegin(tstruct);
        // Reused across fields; each block sets Name, Type and ID before writing.
        TField field = default(TField);
        if (this.StrUuid != null && this.__isset.strUuid)
        {
          field.Name = "strUuid";
          field.Type = TType.String;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(this.StrUuid);
          oprot.WriteFieldEnd();
        }
        // Numbers depend on the flag alone, so an IType of 0 that was assigned is sent and one
        // never assigned is not.
        if (this.__isset.iType)
        {
          field.Name = "iType";
          field.Type = TType.I32;
          field.ID = 2;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(this.IType);
          oprot.WriteFieldEnd();
        }
        if (this.StrUuidServer != null && this.__isset.strUuidServer)
        {
          field.Name = "strUuidServer";
          field.Type = TType.String;
          field.ID = 3;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(this.StrUuidServer);
          oprot.WriteFieldEnd();
        }
        if (this.StrName != null && this.__isset.strName)
        {
          field.Name = "strName";
          field.Type = TType.String;
          field.ID = 4;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(this.StrName);
          oprot.WriteFieldEnd();
        }
        if (this.StrUriPath != null && this.__isset.strUriPath)
        {
          field.Name = "strUriPath";
          field.Type = TType.String;
          field.ID = 5;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(this.StrUriPath);
          oprot.WriteFieldEnd();
        }
        if (this.StrComment != null && this.__isset.strComment)
        {
          field.Name = "strComment";
          field.Type = TType.String;
          field.ID = 6;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(this.StrComment);
          oprot.WriteFieldEnd();
        }
        // Both sizes go out as I64 under IDs 7 and 8, the only wire type Read accepts for them.
        if (this.__isset.llSizeTotal)
        {
          field.Name = "llSizeTotal";
          field.Type = TType.I64;
          field.ID = 7;
          oprot.WriteFieldBegin(field);
          oprot.WriteI64(this.LlSizeTotal);
          oprot.WriteFieldEnd();
        }
        if (this.__isset.llSizeUsed)
        {
          field.Name = "llSizeUsed";
          field.Type = TType.I64;
          field.ID = 8;
          oprot.WriteFieldBegin(field);
          oprot.WriteI64(this.LlSizeUsed);
          oprot.WriteFieldEnd();
        }
        // The Stop ends this struct's field list. When the write is nested, this is what lets the
        // outer reader's nested Read return.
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
      var stringBuilder = new System.Text.StringBuilder("BackupStorage(");
      // flag means nothing has been printed yet. For example, IType set to 2 and LlSizeUsed set to
      // 0 give "BackupStorage(IType: 2, LlSizeUsed: 0)".
      bool flag = true;
      if (this.StrUuid != null && this.__isset.strUuid)
      {
        if (!flag)
        {
          stringBuilder.Append(", ");
        }
        flag = false;
        stringBuilder.Append("StrUuid: ");
        stringBuilder.Append(this.StrUuid);
      }
      if (this.__isset.iType)
      {
        if (!flag)
        {
          stringBuilder.Append(", ");
        }
        flag = false;
        stringBuilder.Append("IType: ");
        stringBuilder.Append(this.IType);
      }
      if (this.StrUuidServer != null && this.__isset.strUuidServer)
      {
        if (!flag)
        {
          stringBuilder.Append(", ");
        }
        flag = false;
        stringBuilder.Append("StrUuidServer: ");
        stringBuilder.Append(this.StrUuidServer);
      }
      if (this.StrName != null && this.__isset.strName)
      {
        if (!flag)
        {
          stringBuilder.Append(", ");
        }
        flag = false;
        stringBuilder.Append("StrName: ");
        stringBuilder.Append(this.StrName);
      }
      if (this.StrUriPath != null && this.__isset.strUriPath)
      {
        if (!flag)
        {
          stringBuilder.Append(", ");
        }
        flag = false;
        stringBuilder.Append("StrUriPath: ");
        stringBuilder.Append(this.StrUriPath);
      }
      if (this.StrComment != null && this.__isset.strComment)
      {
        if (!flag)
        {
          stringBuilder.Append(", ");
        }
        flag = false;
        stringBuilder.Append("StrComment: ");
        stringBuilder.Append(this.StrComment);
      }
      if (this.__isset.llSizeTotal)
      {
        if (!flag)
        {
          stringBuilder.Append(", ");
        }
        flag = false;
        stringBuilder.Append("LlSizeTotal: ");
        // Longs print in plain decimal with no unit, such as "LlSizeTotal: 1073741824".
        stringBuilder.Append(this.LlSizeTotal);
      }
      if (this.__isset.llSizeUsed)
      {
        if (!flag)
        {
          stringBuilder.Append(", ");
        }
        flag = false;
        stringBuilder.Append("LlSizeUsed: ");
        stringBuilder.Append(this.LlSizeUsed);
      }
      stringBuilder.Append(")");
      return stringBuilder.ToString();
    }
  }
}
