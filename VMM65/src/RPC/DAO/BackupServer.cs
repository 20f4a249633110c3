/*
 * Holds one backup server record and moves it over Thrift as ten fields keyed 1 to 10, each with a
 * flag in __isset that its property setter raises. Read fills the properties from a protocol
 * stream, which raises the same flags. Write sends only flagged fields, and a string only when it
 * is also not null. ToString applies the same tests in the same order, so its text lists exactly
 * what Write would emit. The flags are the shared state that decides output and printing; they
 * start lowered except for the database name, which the constructor raises.
 */
using System;
using Thrift.Protocol;

namespace RPC.DAO
{
  /// <summary>
  /// Marked [Serializable] along with the nested Isset struct, so .NET serialization carries the
  /// flags together with the values.
  /// </summary>
  [Serializable]
  public class BackupServer : TBase
  {
    /// <summary>
    /// Backing fields should be assigned only through the properties. Assigning one directly leaves
    /// its __isset flag lowered, and Write then omits the value.
    /// </summary>
    private string _strUuid;
    private string _strAddr;
    private string _strName;
    private string _strComment;
    /// <summary>
    /// _iPort and _ibBPort are ints and can't be null, so whether they are sent depends on their
    /// flag alone.
    /// </summary>
    private int _iPort;
    private string _strDbAddr;
    private string _strDbName;
    private string _strDbAuthName;
    private string _strDbAuthPass;
    private int _ibBPort;

    /// <summary>
    /// Each setter raises its flag before storing, even when the value is null. A null string then
    /// stays flagged, but Write and ToString still skip it because of their null test.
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

    public string StrAddr
    {
      get
      {
        return this._strAddr;
      }
      set
      {
        this.__isset.strAddr = true;
        this._strAddr = value;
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

    /// <summary>
    /// Assigning 0 still sends field 5, because the flag decides and the value does not. An IPort
    /// that was never assigned reads as 0 but is not sent.
    /// </summary>
    public int IPort
    {
      get
      {
        return this._iPort;
      }
      set
      {
        this.__isset.iPort = true;
        this._iPort = value;
      }
    }

    public string StrDbAddr
    {
      get
      {
        return this._strDbAddr;
      }
      set
      {
        this.__isset.strDbAddr = true;
        this._strDbAddr = value;
      }
    }

    public string StrDbName
    {
      get
      {
        return this._strDbName;
      }
      set
      {
        this.__isset.strDbName = true;
        this._strDbName = value;
      }
    }

    public string StrDbAuthName
    {
      get
      {
        return this._strDbAuthName;
      }
      set
      {
        this.__isset.strDbAuthName = true;
        this._strDbAuthName = value;
      }
    }

    public string StrDbAuthPass
    {
      get
      {
        return this._strDbAuthPass;
      }
      set
      {
        this.__isset.strDbAuthPass = true;
        this._strDbAuthPass = value;
      }
    }

    /// <summary>
    /// Sent as I32 under field 10, with the same flag-only rule as IPort.
    /// </summary>
    public int IbBPort
    {
      get
      {
        return this._ibBPort;
      }
      set
      {
        this.__isset.ibBPort = true;
        this._ibBPort = value;
      }
    }

    /// <summary>
    /// Being public, a flag can be lowered from outside to keep a field out of Write and ToString
    /// while its value stays. default(Isset) has every flag false.
    /// </summary>
    public BackupServer.Isset __isset;

    /// <summary>
    /// Holds one bool per field, named like the backing field without its underscore. Read, Write
    /// and ToString test these by name, so a new field needs a flag here as well as a block in each
    /// method.
    /// </summary>
    [Serializable]
    public struct Isset
    {
      public bool strUuid;
      public bool strAddr;
      public bool strName;
      public bool strComment;
      public bool iPort;
      public bool strDbAddr;
      public bool strDbName;
      public bool strDbAuthName;
      public bool strDbAuthPass;
      public bool ibBPort;
    }

    /// <summary>
    /// Only the database name starts out set, so a new record sends "welbelor_db" as field 7 unless it
    /// is overwritten. Setting StrDbName to null, or clearing its flag, drops field 7 from the
    /// output.
    /// </summary>
    public BackupServer()
    {
      this._strDbName = "welbelor_db";
      // Raised by hand because the line above assigns the backing field and bypasses the setter
      // that would raise it.
      this.__isset.strDbName = true;
    }

    /// <summary>
    /// Reads fields in any order until Stop. A known ID with an unexpected wire type is skipped
    /// rather than failing. Unknown IDs are skipped too, so newer peers can add fields. A field
    /// that is absent keeps its current value, so a reused instance keeps old data, and a fresh one
    /// keeps "welbelor_db".
    /// </summary>
    public void Read(TProtocol iprot)
    {
      // Counts one level of struct nesting on the protocol. The finally below takes the count back
      // even when a read throws, so the depth of a shared protocol stays balanced.
      iprot.IncrementRecursionDepth();
      try
      {
        TField field;
        iprot.ReadStructBegin();
        while (true)
        {
          // The Stop marker that Write emits through WriteFieldStop ends the loop; until it
          // arrives, fields keep being read.
          field = iprot.ReadFieldBegin();
          if (field.Type == TType.Stop)
          {
            break;
          }
          // Each case checks the wire type before reading, because reading a string from a field
          // of another type would consume the wrong bytes. A mismatched field is skipped as a
          // whole value instead.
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
              if (field.Type == TType.String)
              {
                this.StrAddr = iprot.ReadString();
              }
              else
              {
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 3:
              if (field.Type == TType.String)
              {
                this.StrName = iprot.ReadString();
              }
              else
              {
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 4:
              if (field.Type == TType.String)
              {
                this.StrComment = iprot.ReadString();
              }
              else
              {
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 5:
              // Ports must arrive as I32. An I64 or a string under ID 5 is skipped, and IPort
              // keeps its previous value and flag.
              if (field.Type == TType.I32)
              {
                this.IPort = iprot.ReadI32();
              }
              else
              {
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;

            case 6:
              if (field.Type == TType.String)
              {
                this.StrDbAddr = iprot.ReadString();
              }
              else
              {
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 7:
              if (field.Type == TType.String)
              {
                this.StrDbName = iprot.ReadString();
              }
              else
              {
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 8:
              if (field.Type == TType.String)
              {
                this.StrDbAuthName = iprot.ReadString();
              }
              else
              {
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 9:
              if (field.Type == TType.String)
              {
                this.StrDbAuthPass = iprot.ReadString();
              }
              else
              {
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 10:
              if (field.Type == TType.I32)
              {
                this.IbBPort = iprot.ReadI32();
              }
              else
              {
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            default:
              // Skip consumes the whole value of an unknown field, nested structs included, so the
              // next ReadFieldBegin starts on a field header.
              TProtocolUtil.Skip(iprot, field.Type);
              break;
          }
          // Called after every field, whether it was handled or skipped, to keep begin and end
          // calls paired.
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
      // Uses the same depth counting as Read, undone in the finally.
      oprot.IncrementRecursionDepth();
      try
      {
        TStruct tstruct = new TStruct("BackupServer");
        oprot.WriteStructBegin(tstruct);
        // One TField is reused for every field. Each block reassigns Name, Type and ID before
        // WriteFieldBegin, so nothing carries over from the previous field.
        TField field = default(TField);
        // Fields go out in ID order 1 to 10, but Read accepts them in any order.
        if (this.StrUuid != null && this.__isset.strUuid)
        {
          field.Name = "strUuid";
          field.Type = TType.String;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(this.StrUuid);
          oprot.WriteFieldEnd();
        }
        if (this.StrAddr != null && this.__isset.strAddr)
        {
          field.Name = "strAddr";
          field.Type = TType.String;
          field.ID = 2;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(this.StrAddr);
          oprot.WriteFieldEnd();
        }
        if (this.StrName != null && this.__isset.strName)
        {
          field.Name = "strName";
          field.Type = TType.String;
          field.ID = 3;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(this.StrName);
          oprot.WriteFieldEnd();
        }
        if (this.StrComment != null && this.__isset.strComment)
        {
          field.Name = "strComment";
          field.Type = TType.String;
          field.ID = 4;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(this.StrComment);
          oprot.WriteFieldEnd();
        }
        // Int fields need only the flag, since there is no null to rule out.
        if (this.__isset.iPort)
        {
          field.Name = "iPort";
          field.Type = TType.I32;
          field.ID = 5;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(this.IPort);
          oprot.WriteFieldEnd();
        }
        if (this.StrDbAddr != null && this.__isset.strDbAddr)
        {
          field.Name = "strDbAddr";
          field.Type = TType.String;
          field.ID = 6;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(this.StrDbAddr);
          oprot.WriteFieldEnd();
        }
        // On a fresh instance this is the only block that runs, so the struct carries field 7
        // alone.
        if (this.StrDbName != null && this.__isset.strDbName)
        {
          field.Name = "strDbName";
          field.Type = TType.String;
          field.ID = 7;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(this.StrDbName);
          oprot.WriteFieldEnd();
        }
        if (this.StrDbAuthName != null && this.__isset.strDbAuthName)
        {
          field.Name = "strDbAuthName";
          field.Type = TType.String;
          field.ID = 8;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(this.StrDbAuthName);
          oprot.WriteFieldEnd();
        }
        if (this.StrDbAuthPass != null && this.__isset.strDbAuthPass)
        {
          field.Name = "strDbAuthPass";
          field.Type = TType.String;
          field.ID = 9;
          oprot.WriteFieldBegin(field);
          oprot.WriteString(this.StrDbAuthPass);
          oprot.WriteFieldEnd();
        }
        if (this.__isset.ibBPort)
        {
          field.Name = "ibBPort";
          field.Type = TType.I32;
          field.ID = 10;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(this.IbBPort);
          oprot.WriteFieldEnd();
        }
        // Stop closes the field list. A reader's loop, like the one in Read, waits for it before
        // ReadStructEnd.
        oprot.WriteFieldStop();
        oprot.WriteStructEnd();
      }
      finally
      {
        oprot.DecrementRecursionDepth();
      }
    }

    /// <summary>
    /// Lists only the fields Write would send, with ", " between them. For example, a fresh
    /// instance prints "BackupServer(StrDbName: welbelor_db)". StrDbAuthPass is printed as it stands.
    /// </summary>
    public override string ToString()
    {
      var stringBuilder = new System.Text.StringBuilder("BackupServer(");
      // flag stays true until the first field is printed, and every later field gets ", " before
      // its label, so no separator leads or trails. For example, IPort set to 22 plus the default
      // database name gives "BackupServer(IPort: 22, StrDbName: welbelor_db)".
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
      if (this.StrAddr != null && this.__isset.strAddr)
      {
        if (!flag)
        {
          stringBuilder.Append(", ");
        }
        flag = false;
        stringBuilder.Append("StrAddr: ");
        stringBuilder.Append(this.StrAddr);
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
      if (this.__isset.iPort)
      {
        if (!flag)
        {
          stringBuilder.Append(", ");
        }
        flag = false;
        stringBuilder.Append("IPort: ");
        // An IPort that was assigned 0 prints as "IPort: 0", because the flag decides here just as
        // it does in Write.
        stringBuilder.Append(this.IPort);
      }
      if (this.StrDbAddr != null && this.__isset.strDbAddr)
      {
        if (!flag)
        {
          stringBuilder.Append(", ");
        }
        flag = false;
        stringBuilder.Append("StrDbAddr: ");
        stringBuilder.Append(this.StrDbAddr);
      }
      if (this.StrDbName != null && this.__isset.strDbName)
      {
        if (!flag)
        {
          stringBuilder.Append(", ");
        }
        flag = false;
        stringBuilder.Append("StrDbName: ");
        stringBuilder.Append(this.StrDbName);
      }
      if (this.StrDbAuthName != null && this.__isset.strDbAuthName)
      {
        if (!flag)
        {
          stringBuilder.Append(", ");
        }
        flag = false;
        stringBuilder.Append("StrDbAuthName: ");
        stringBuilder.Append(this.StrDbAuthName);
      }
      if (this.StrDbAuthPass != null && this.__isset.strDbAuthPass)
      {
        if (!flag)
        {
          stringBuilder.Append(", ");
        }
        flag = false;
        stringBuilder.Append("StrDbAuthPass: ");
        stringBuilder.Append(this.StrDbAuthPass);
      }
      // This is the last field tested, so when it prints, its text sits directly before the
      // closing ")".
      if (this.__isset.ibBPort)
      {
        if (!flag)
        {
          stringBuilder.Append(", ");
        }
        flag = false;
        stringBuilder.Append("IbBPort: ");
        stringBuilder.Append(this.IbBPort);
      }
      stringBuilder.Append(")");
      return stringBuilder.ToString();
    }
  }
}
