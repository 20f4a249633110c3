/*
 * Thrift client and server-side dispatcher for the RpcMail service. Client holds an input and an
 * output protocol, which are the same object when it is built from one protocol, and disposes them
 * on the first Dispose. Processor reads a message header, looks up the method name in processMap_
 * and runs the matching handler. If no handler matches, it skips the arguments and replies with an
 * UnknownMethod exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Thrift;
using Thrift.Collections;
using Thrift.Protocol;
using Thrift.Transport;

namespace RPC.UTIL
{
  public partial class RpcMail
  {
    public class Client:IDisposable, RpcMail.Iface, RpcMail.ISync {
    protected TProtocol iprot_;
    protected TProtocol oprot_;
    protected int seqid_;

    public Client (TProtocol prot) : this(prot, prot)
    {
    }

    public Client (TProtocol iprot, TProtocol oprot)
    {
      iprot_ = iprot;
      oprot_ = oprot;
    }

    public TProtocol InputProtocol {
      get {
        return iprot_;
      }
    }

    public TProtocol OutputProtocol {
      get {
        return oprot_;
      }
    }

    /**
     * Dispose TProtocol.
     */
    public void Dispose()
    {
      Dispose(true);
    }

    #region " IDisposable Support "

    // IDisposable
    private bool _IsDisposed;

    /// <summary>
    /// The flag turns any later Dispose call into a no-op; the protocols are released only on the
    /// disposing path.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!_IsDisposed)
      {
        if (disposing)
        {
          if (iprot_ != null) ((IDisposable)iprot_).Dispose();
          if (oprot_ != null) ((IDisposable)oprot_).Dispose();
        }
      }
      _IsDisposed = true;
    }
    #endregion
  }

  public class Processor : Thrift.TProcessor {
    private RpcMail.ISync iface_;
    protected Dictionary<string, ProcessFunction> processMap_ = new Dictionary<string, ProcessFunction>();

    protected delegate void ProcessFunction(int seqid, TProtocol iprot, TProtocol oprot);
    public Processor(RpcMail.ISync iface)
    {
      iface_ = iface;
    }

    public bool Process(TProtocol iprot, TProtocol oprot)
    {
      try
      {
        TMessage msg = iprot.ReadMessageBegin();
        ProcessFunction fn;
        processMap_.TryGetValue(msg.Name, out fn);
        if (fn == null) {
          // The unread argument struct and the message end are consumed so the input is positioned
          // at the next message.
          TProtocolUtil.Skip(iprot, TType.Struct);
          iprot.ReadMessageEnd();
          TApplicationException x = new TApplicationException (TApplicationException.ExceptionType.UnknownMethod, "Invalid method name: '"+msg.Name+"'");
          oprot.WriteMessageBegin(new TMessage(msg.Name, TMessageType.Exception, msg.SeqID));
          x.Write(oprot);
          oprot.WriteMessageEnd();
          oprot.Transport.Flush();
          return true;
        }
        fn(msg.SeqID, iprot, oprot);
      }
      catch (IOException)
      {
        // An IOException makes Process return false; any other exception passes on to the caller.
        return false;
      }
      return true;
    }

  }

  }
}
