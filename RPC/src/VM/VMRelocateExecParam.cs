/*
 * Carries a batch of VMRelocateMachineExecItem entries plus a 64-bit start value as a Thrift
 * struct with field IDs 1 and 2, both optional. Setters raise __isset flags, and Write and
 * ToString check them. Read rebuilds the list by handing each element to its own Read on the same
 * protocol. Read and Write keep the protocol's recursion-depth counter balanced, so the nested
 * items count toward its limit.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Thrift;
using Thrift.Collections;
using Thrift.Protocol;
using Thrift.Transport;

namespace RPC.VM
{
  [Serializable]
  public class VMRelocateExecParam : TBase
  {
    private List<RPC.VM.VMRelocateMachineExecItem> _listVMs;
    private long _iStartTime;

    [Serializable]
    public struct Isset {
      public bool listVMs;
      public bool iStartTime;
    }

    /// <summary>
    /// Public flags; clearing listVMs keeps ListVMs out of Write and ToString without discarding
    /// the list.
    /// </summary>
    public Isset __isset;

    public List<RPC.VM.VMRelocateMachineExecItem> ListVMs
    {
      get
      {
        return _listVMs;
      }
      set
      {
        __isset.listVMs = true;
        this._listVMs = value;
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

    public VMRelocateExecParam() {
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
              if (field.Type == TType.List) {
                {
                  // Any earlier list is replaced, not extended; the header count decides how many
                  // items are read, and 0 yields an empty, flagged list.
                  ListVMs = new List<RPC.VM.VMRelocateMachineExecItem>();
                  TList _list19 = iprot.ReadListBegin();
                  for( int _i20 = 0; _i20 < _list19.Count; ++_i20)
                  {
                    RPC.VM.VMRelocateMachineExecItem _elem21;
                    _elem21 = new RPC.VM.VMRelocateMachineExecItem();
                    _elem21.Read(iprot);
                    ListVMs.Add(_elem21);
                  }
                  iprot.ReadListEnd();
                }
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            case 2:
              if (field.Type == TType.I64) {
                IStartTime = iprot.ReadI64();
              } else { 
                TProtocolUtil.Skip(iprot, field.Type);
              }
              break;
            // IDs other than 1 and 2 are skipped by wire type so the following fields still line
            // up.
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
        TStruct struc = new TStruct("VMRelocateExecParam");
        oprot.WriteStructBegin(struc);
        TField field = new TField();
        // The list is written only when it is non-null and flagged; an empty list is still sent as
        // a header with count 0, which Read turns back into an empty list.
        if (ListVMs != null && __isset.listVMs) {
          field.Name = "listVMs";
          field.Type = TType.List;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          {
            oprot.WriteListBegin(new TList(TType.Struct, ListVMs.Count));
            foreach (RPC.VM.VMRelocateMachineExecItem _iter22 in ListVMs)
            {
              _iter22.Write(oprot);
            }
            oprot.WriteListEnd();
          }
          oprot.WriteFieldEnd();
        }
        // The flag alone decides, so an explicitly set 0 is written.
        if (__isset.iStartTime) {
          field.Name = "iStartTime";
          field.Type = TType.I64;
          field.ID = 2;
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

    /// <summary>
    /// Lists the present fields in ID order; the list appears as List&lt;T&gt;'s own ToString,
    /// which is its type name rather than the items.
    /// </summary>
    public override string ToString() {
      StringBuilder __sb = new StringBuilder("VMRelocateExecParam(");
      bool __first = true;
      if (ListVMs != null && __isset.listVMs) {
        if(!__first) { __sb.Append(", "); }
        __first = false;
        __sb.Append("ListVMs: ");
        __sb.Append(ListVMs);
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
