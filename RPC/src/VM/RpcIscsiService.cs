/*
 * Carries two calls, CreateTarget and RemoveTarget, each taking one JSON string and returning one,
 * over Thrift. Client writes a Call message holding an args struct, flushes it, then blocks
 * reading the reply into a result struct. On the serving side, Processor reads the message name,
 * looks up the matching handler, decodes the args, calls the ISync implementation, and writes back
 * a Reply or an Exception message carrying the caller's sequence id. The args and result classes
 * are the wire shapes both sides share, so their field IDs (1 for strJson, 0 for Success) must
 * agree on both ends.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Thrift;
using Thrift.Protocol;
using System.IO;
using Thrift.Transport;

namespace RPC.VM
{
  /// <summary>
  /// iSCSI target service (ISCSIService), JSON in and out.
  /// </summary>
  public partial class RpcIscsiService {
    public interface ISync {
      string CreateTarget(string strJson);
      string RemoveTarget(string strJson);
    }

    public interface Iface : ISync {
    }

    /// <summary>
    /// Holds one input and one output protocol. The one-argument constructor passes the same
    /// protocol for both directions. A receive reads whatever message arrives next without checking
    /// its name or sequence id, so calls on one Client must not overlap.
    /// </summary>
    public class Client : IDisposable, Iface {
      public Client(TProtocol prot) : this(prot, prot)
      {
      }

      public Client(TProtocol iprot, TProtocol oprot)
      {
        iprot_ = iprot;
        oprot_ = oprot;
      }

      protected TProtocol iprot_;
      protected TProtocol oprot_;
      /// <summary>
      /// Sent as the sequence id in every Call message; the receive methods do not compare it with
      /// the reply's id.
      /// </summary>
      protected int seqid_;

      public TProtocol InputProtocol {
        get { return iprot_; }
      }
      public TProtocol OutputProtocol {
        get { return oprot_; }
      }

      #region " IDisposable Support "
      private bool _IsDisposed;

      public void Dispose()
      {
        Dispose(true);
      }

      /// <summary>
      /// After the first call, _IsDisposed makes every later call a no-op. Passing false skips
      /// disposing the protocols but still marks the client as disposed.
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

      /// <summary>
      /// A blocking round trip: send_CreateTarget writes and flushes the request, then
      /// recv_CreateTarget waits for the reply. A failure on the server arrives here as a thrown
      /// TApplicationException.
      /// </summary>
      public string CreateTarget(string strJson)
      {
        send_CreateTarget(strJson);
        return recv_CreateTarget();
      }

      public void send_CreateTarget(string strJson)
      {
        oprot_.WriteMessageBegin(new TMessage("CreateTarget", TMessageType.Call, seqid_));
        CreateTarget_args args = new CreateTarget_args();
        args.StrJson = strJson;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        // Pushes the request out of any transport buffer before the client starts waiting; without
        // it a buffering transport may still hold the request while recv_ blocks.
        oprot_.Transport.Flush();
      }

      public string recv_CreateTarget()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        // An Exception-typed reply carries a TApplicationException instead of a result. It is
        // decoded and the message end is consumed before throwing, so the stream is left at the
        // start of the next message.
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        CreateTarget_result result = new CreateTarget_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        // The flag is set only when field 0 was actually read. For example, if the handler returns
        // null, the server leaves field 0 out, __isset.success stays false here, and MissingResult
        // is thrown instead of null being returned.
        if (result.__isset.success) {
          return result.Success;
        }
        throw new TApplicationException(TApplicationException.ExceptionType.MissingResult, "CreateTarget failed: unknown result");
      }

      public string RemoveTarget(string strJson)
      {
        send_RemoveTarget(strJson);
        return recv_RemoveTarget();
      }

      public void send_RemoveTarget(string strJson)
      {
        oprot_.WriteMessageBegin(new TMessage("RemoveTarget", TMessageType.Call, seqid_));
        RemoveTarget_args args = new RemoveTarget_args();
        args.StrJson = strJson;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        oprot_.Transport.Flush();
      }

      /// <summary>
      /// Decodes the reply the same way as recv_CreateTarget, so a null returned by the server's
      /// handler also ends in MissingResult.
      /// </summary>
      public string recv_RemoveTarget()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        RemoveTarget_result result = new RemoveTarget_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        if (result.__isset.success) {
          return result.Success;
        }
        throw new TApplicationException(TApplicationException.ExceptionType.MissingResult, "RemoveTarget failed: unknown result");
      }

    }

    /// <summary>
    /// Dispatches each incoming message by name through processMap_, which the constructor fills. A
    /// call with no entry in the map gets an UnknownMethod reply instead of reaching iface_.
    /// </summary>
    public class Processor : TProcessor {
      public Processor(ISync iface)
      {
        iface_ = iface;
        processMap_["CreateTarget"] = CreateTarget_Process;
        processMap_["RemoveTarget"] = RemoveTarget_Process;
      }

      protected delegate void ProcessFunction(int seqid, TProtocol iprot, TProtocol oprot);
      private ISync iface_;
      protected Dictionary<string, ProcessFunction> processMap_ = new Dictionary<string, ProcessFunction>();

      /// <summary>
      /// Handles exactly one message per call. It returns false only when an IOException escapes,
      /// and returns true after replying to an unknown name, so a serving loop can keep reading.
      /// Any other exception propagates to the caller.
      /// </summary>
      public bool Process(TProtocol iprot, TProtocol oprot)
      {
        try
        {
          TMessage msg = iprot.ReadMessageBegin();
          ProcessFunction fn;
          processMap_.TryGetValue(msg.Name, out fn);
          if (fn == null) {
            // Skips the unread argument struct so the input is positioned at the next message
            // before the error reply is written.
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
          return false;
        }
        return true;
      }

      /// <summary>
      /// Reads the arguments and ends the input message before calling the handler, so the input
      /// stream stays aligned even if the handler throws. The reply reuses the caller's seqid.
      /// </summary>
      public void CreateTarget_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        CreateTarget_args args = new CreateTarget_args();
        args.Read(iprot);
        iprot.ReadMessageEnd();
        CreateTarget_result result = new CreateTarget_result();
        try
        {
          result.Success = iface_.CreateTarget(args.StrJson);
          oprot.WriteMessageBegin(new TMessage("CreateTarget", TMessageType.Reply, seqid)); 
          result.Write(oprot);
        }
        catch (TTransportException)
        {
          throw;
        }
        catch (Exception ex)
        {
          Console.Error.WriteLine("Error occurred in processor:");
          Console.Error.WriteLine(ex.ToString());
          TApplicationException x = new TApplicationException(TApplicationException.ExceptionType.InternalError," Internal error.");
          oprot.WriteMessageBegin(new TMessage("CreateTarget", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        // Runs after either branch, closing whichever message was begun and then sending it.
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

      /// <summary>
      /// Same flow as CreateTarget_Process: arguments are read fully first, then a Reply or an
      /// InternalError Exception message goes out under the same seqid.
      /// </summary>
      public void RemoveTarget_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        RemoveTarget_args args = new RemoveTarget_args();
        args.Read(iprot);
        iprot.ReadMessageEnd();
        RemoveTarget_result result = new RemoveTarget_result();
        try
        {
          result.Success = iface_.RemoveTarget(args.StrJson);
          oprot.WriteMessageBegin(new TMessage("RemoveTarget", TMessageType.Reply, seqid)); 
          result.Write(oprot);
        }
        catch (TTransportException)
        {
          throw;
        }
        catch (Exception ex)
        {
          Console.Error.WriteLine("Error occurred in processor:");
          Console.Error.WriteLine(ex.ToString());
          TApplicationException x = new TApplicationException(TApplicationException.ExceptionType.InternalError," Internal error.");
          oprot.WriteMessageBegin(new TMessage("RemoveTarget", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

    }

    [Serializable]
    public partial class CreateTarget_args : TBase
    {
      /// <summary>
      /// Field 1 on the wire. When it is null, Write omits it and the server's handler receives
      /// null.
      /// </summary>
      public string StrJson { get; set; }

      public CreateTarget_args() {
      }

      /// <summary>
      /// Unknown field IDs and a strJson with a non-string wire type are skipped, leaving StrJson
      /// null.
      /// </summary>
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
                  StrJson = iprot.ReadString();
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
          TStruct struc = new TStruct("CreateTarget_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          if (StrJson != null) {
            field.Name = "strJson";
            field.Type = TType.String;
            field.ID = 1;
            oprot.WriteFieldBegin(field);
            oprot.WriteString(StrJson);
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
    }

    [Serializable]
    public partial class CreateTarget_result : TBase
    {
      /// <summary>
      /// Backing field for Success, separate so the setter can record presence in __isset.
      /// </summary>
      private string _success;

      public string Success
      {
        get
        {
          return _success;
        }
        // Any assignment marks the value present, null included. Read assigns through this setter,
        // so after a read the flag tells whether field 0 was on the wire.
        set
        {
          __isset.success = true;
          this._success = value;
        }
      }

      public Isset __isset;
      [Serializable]
      public struct Isset {
        public bool success;
      }

      public CreateTarget_result() {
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
              case 0:
                if (field.Type == TType.String) {
                  Success = iprot.ReadString();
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
          TStruct struc = new TStruct("CreateTarget_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          // Both checks are needed: a null Success is left out even when the flag is set, which is
          // what makes the client's recv_ throw MissingResult.
          if (this.__isset.success && Success != null) {
            field.Name = "Success";
            field.Type = TType.String;
            field.ID = 0;
            oprot.WriteFieldBegin(field);
            oprot.WriteString(Success);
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

    }

    [Serializable]
    public partial class RemoveTarget_args : TBase
    {
      /// <summary>
      /// Same wire shape as CreateTarget_args: strJson as field 1, omitted when null.
      /// </summary>
      public string StrJson { get; set; }

      public RemoveTarget_args() {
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
                  StrJson = iprot.ReadString();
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
          TStruct struc = new TStruct("RemoveTarget_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          if (StrJson != null) {
            field.Name = "strJson";
            field.Type = TType.String;
            field.ID = 1;
            oprot.WriteFieldBegin(field);
            oprot.WriteString(StrJson);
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
    }

    [Serializable]
    public partial class RemoveTarget_result : TBase
    {
      private string _success;

      public string Success
      {
        get
        {
          return _success;
        }
        set
        {
          __isset.success = true;
          this._success = value;
        }
      }

      public Isset __isset;
      [Serializable]
      public struct Isset {
        public bool success;
      }

      public RemoveTarget_result() {
      }

      /// <summary>
      /// Uses the same rules as CreateTarget_result.Read: only a string-typed field 0 sets Success
      /// and its flag, and everything else is skipped.
      /// </summary>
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
              case 0:
                if (field.Type == TType.String) {
                  Success = iprot.ReadString();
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
          TStruct struc = new TStruct("RemoveTarget_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          // A Success that is null or was never set produces an empty struct, which the client
          // reports as MissingResult.
          if (this.__isset.success && Success != null) {
            field.Name = "Success";
            field.Type = TType.String;
            field.ID = 0;
            oprot.WriteFieldBegin(field);
            oprot.WriteString(Success);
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

    }

  }
}
