/*
 * Defines the remote contract for VM operations over Thrift. The ISync interface lists twelve
 * calls. Client turns each call into a request message and blocks until it reads the reply.
 * Processor decodes incoming requests and forwards them to an ISync implementation. Every call
 * travels as a pair of structs: an _args struct written by the client and read by the server, then
 * an _result struct written by the server and read back by the client. The method name in the
 * message header is the only dispatch key, and a Client handles one call at a time because each
 * public method sends and then treats the next incoming message as its reply.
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
  /// VMware operations, served by UtilService (VmESXiHandler).
  /// </summary>
  public partial class RpcVMWareOperator {
    /// <summary>
    /// Processor calls these methods synchronously, one per decoded request, and sends back
    /// whatever they return; an exception thrown from any of them becomes an InternalError reply
    /// instead.
    /// </summary>
    public interface ISync {
      /// <summary>
      /// A null return from this method is not serialized, so the client sees a MissingResult error
      /// rather than a null VMCenter.
      /// </summary>
      RPC.VM.VMCenter GetVCenter(RPC.MSG.MsgAddVCenter addMsg);
      RPC.MSG.ResponseGetVMDetail GetVMDetail(RPC.MSG.MsgGetVMDetailFromVHost theVM);
      /// <summary>
      /// The int results of the task-oriented calls pass through unchanged in both directions;
      /// their meaning is set by the implementation, not by this code.
      /// </summary>
      int BackupExec(int iTaskID, RPC.VM.VMBackupExecParam execParam);
      /// <summary>
      /// The V2 backup and restore calls have their own parameter types. V3 reuses the V1 parameter
      /// types and differs only in the method name sent on the wire.
      /// </summary>
      int BackupExecV2(int iTaskID, RPC.VM.VMBackupExecParamV2 execParam);
      int BackupExecV3(int iTaskID, RPC.VM.VMBackupExecParam execParam);
      int RestoreExec(int iTaskID, RPC.VM.VMRestoreExecParam execParam);
      int RestoreExecV2(int iTaskID, RPC.VM.VMRestoreExecParamV2 execParam);
      int RestoreExecV3(int iTaskID, RPC.VM.VMRestoreExecParam execParam);
      /// <summary>
      /// FastRestoreExec and RelocateVMachine return structs, so a null return from the
      /// implementation reaches the client as a MissingResult error rather than as null.
      /// </summary>
      RPC.VM.VMFastRestoreReturn FastRestoreExec(int iTaskID, RPC.VM.VMFastRestoreExecParam execParam);
      int FastRestoreDelete(int iTaskID, RPC.VM.VMFastRestoreDeleteParam execParam);
      RPC.VM.VMRelocateReturn RelocateVMachine(int iTaskID, RPC.VM.VMRelocateExecParam execParam);
      /// <summary>
      /// Both arguments are plain ints, so a caller passing 0 still sends both fields; int
      /// arguments are written without any null or isset check.
      /// </summary>
      int SetTaskStat(int iTaskID, int iStat);
    }

    /// <summary>
    /// Adds nothing to ISync; Client implements it, so callers can depend on the interface rather
    /// than the concrete client.
    /// </summary>
    public interface Iface : ISync {
    }

    /// <summary>
    /// Each public call is a send_ method followed by a recv_ method on the same protocols. Both
    /// halves are public, so a caller may split them, but nothing else may be read from the input
    /// protocol in between or the reply will be misread.
    /// </summary>
    public class Client : IDisposable, Iface {
      /// <summary>
      /// Uses one protocol for both directions, as with a single duplex transport.
      /// </summary>
      public Client(TProtocol prot) : this(prot, prot)
      {
      }

      /// <summary>
      /// Separate protocols let requests and replies use different transports. The client never
      /// opens either transport; it writes and reads on them immediately.
      /// </summary>
      public Client(TProtocol iprot, TProtocol oprot)
      {
        iprot_ = iprot;
        oprot_ = oprot;
      }

      protected TProtocol iprot_;
      protected TProtocol oprot_;
      /// <summary>
      /// Written into the header of every request this client sends.
      /// </summary>
      protected int seqid_;

      public TProtocol InputProtocol {
        get { return iprot_; }
      }
      public TProtocol OutputProtocol {
        get { return oprot_; }
      }

      #region " IDisposable Support "
      /// <summary>
      /// Stays false until the first Dispose; after that, repeated calls skip disposing the
      /// protocols.
      /// </summary>
      private bool _IsDisposed;

      /// <summary>
      /// Passes true so that the protocols held by this client are disposed.
      /// </summary>
      public void Dispose()
      {
        Dispose(true);
      }

      /// <summary>
      /// Virtual so a subclass can release its own resources as well. The disposing flag guards
      /// protocol disposal, so a call with false only marks the object as disposed.
      /// </summary>
      protected virtual void Dispose(bool disposing)
      {
        if (!_IsDisposed)
        {
          if (disposing)
          {
            // The casts are needed because the fields are typed as TProtocol, not IDisposable.
            if (iprot_ != null) ((IDisposable)iprot_).Dispose();
            if (oprot_ != null) ((IDisposable)oprot_).Dispose();
          }
        }
        // Set outside the disposing check, so even Dispose(false) stops a later Dispose(true) from
        // releasing the protocols.
        _IsDisposed = true;
      }
      #endregion

      /// <summary>
      /// Blocks until the server replies. Transport errors and server-side exceptions from either
      /// half propagate to the caller.
      /// </summary>
      public RPC.VM.VMCenter GetVCenter(RPC.MSG.MsgAddVCenter addMsg)
      {
        send_GetVCenter(addMsg);
        return recv_GetVCenter();
      }

      /// <summary>
      /// Writes one complete request: the header naming the remote method, the argument struct, the
      /// message end, then a flush.
      /// </summary>
      public void send_GetVCenter(RPC.MSG.MsgAddVCenter addMsg)
      {
        // This name string selects the handler in Processor.processMap_, so a name changed on only
        // one side gets an UnknownMethod exception reply.
        oprot_.WriteMessageBegin(new TMessage("GetVCenter", TMessageType.Call, seqid_));
        GetVCenter_args args = new GetVCenter_args();
        args.AddMsg = addMsg;
        // If addMsg is null, GetVCenter_args.Write leaves out field 1, and the server's
        // implementation receives null.
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        // Without this flush, a buffered transport could hold the request while recv_GetVCenter
        // waits, and the call would block.
        oprot_.Transport.Flush();
      }

      /// <summary>
      /// Reads one reply message and turns it into either the returned value or a thrown exception.
      /// </summary>
      public RPC.VM.VMCenter recv_GetVCenter()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        // An Exception-type header means the server sent a TApplicationException instead of a
        // result struct, for example UnknownMethod or InternalError from Processor.
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          // The message end is consumed before throwing, so the input stays positioned at a
          // message boundary for the next call.
          iprot_.ReadMessageEnd();
          throw x;
        }
        GetVCenter_result result = new GetVCenter_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        // The flag is set only when field 0 arrived with the expected Struct type. A reply without
        // it, such as one for an implementation that returned null, falls through to
        // MissingResult.
        if (result.__isset.success) {
          return result.Success;
        }
        throw new TApplicationException(TApplicationException.ExceptionType.MissingResult, "GetVCenter failed: unknown result");
      }

      /// <summary>
      /// Same round trip as GetVCenter, carrying a MsgGetVMDetailFromVHost out and a
      /// ResponseGetVMDetail back.
      /// </summary>
      public RPC.MSG.ResponseGetVMDetail GetVMDetail(RPC.MSG.MsgGetVMDetailFromVHost theVM)
      {
        send_GetVMDetail(theVM);
        return recv_GetVMDetail();
      }

      /// <summary>
      /// If theVM is null, field 1 is omitted, and the server's GetVMDetail receives null.
      /// </summary>
      public void send_GetVMDetail(RPC.MSG.MsgGetVMDetailFromVHost theVM)
      {
        oprot_.WriteMessageBegin(new TMessage("GetVMDetail", TMessageType.Call, seqid_));
        GetVMDetail_args args = new GetVMDetail_args();
        args.TheVM = theVM;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        oprot_.Transport.Flush();
      }

      /// <summary>
      /// Like every recv_ method here, this treats the next message on the input protocol as the
      /// reply to the last send; it does not compare the header's name or sequence id.
      /// </summary>
      public RPC.MSG.ResponseGetVMDetail recv_GetVMDetail()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        GetVMDetail_result result = new GetVMDetail_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        if (result.__isset.success) {
          return result.Success;
        }
        // Reached when the server replied normally but its result struct had no field 0, because
        // the value was null or the field had the wrong type.
        throw new TApplicationException(TApplicationException.ExceptionType.MissingResult, "GetVMDetail failed: unknown result");
      }

      /// <summary>
      /// Sends the task id and the backup parameter struct, then returns the server's int result.
      /// </summary>
      public int BackupExec(int iTaskID, RPC.VM.VMBackupExecParam execParam)
      {
        send_BackupExec(iTaskID, execParam);
        return recv_BackupExec();
      }

      /// <summary>
      /// The task id is sent even when it is 0, while execParam is dropped from the message when it
      /// is null.
      /// </summary>
      public void send_BackupExec(int iTaskID, RPC.VM.VMBackupExecParam execParam)
      {
        oprot_.WriteMessageBegin(new TMessage("BackupExec", TMessageType.Call, seqid_));
        BackupExec_args args = new BackupExec_args();
        args.ITaskID = iTaskID;
        args.ExecParam = execParam;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        oprot_.Transport.Flush();
      }

      /// <summary>
      /// A reply whose field 0 is missing or not an I32 triggers MissingResult. A real result of 0
      /// is still returned, because the result struct tracks presence with its isset flag rather
      /// than the value.
      /// </summary>
      public int recv_BackupExec()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        BackupExec_result result = new BackupExec_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        if (result.__isset.success) {
          return result.Success;
        }
        throw new TApplicationException(TApplicationException.ExceptionType.MissingResult, "BackupExec failed: unknown result");
      }

      /// <summary>
      /// Differs from BackupExec in its wire name and in taking a VMBackupExecParamV2; the server
      /// dispatches it to a separate ISync method.
      /// </summary>
      public int BackupExecV2(int iTaskID, RPC.VM.VMBackupExecParamV2 execParam)
      {
        send_BackupExecV2(iTaskID, execParam);
        return recv_BackupExecV2();
      }

      /// <summary>
      /// The header name "BackupExecV2" is what routes this request to BackupExecV2_Process, since
      /// the argument layout (I32 id 1, Struct id 2) matches the other backup calls.
      /// </summary>
      public void send_BackupExecV2(int iTaskID, RPC.VM.VMBackupExecParamV2 execParam)
      {
        oprot_.WriteMessageBegin(new TMessage("BackupExecV2", TMessageType.Call, seqid_));
        BackupExecV2_args args = new BackupExecV2_args();
        args.ITaskID = iTaskID;
        args.ExecParam = execParam;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        oprot_.Transport.Flush();
      }

      /// <summary>
      /// Decodes BackupExecV2_result; its field 0 must be an I32 for the value to be returned.
      /// </summary>
      public int recv_BackupExecV2()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        BackupExecV2_result result = new BackupExecV2_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        if (result.__isset.success) {
          return result.Success;
        }
        throw new TApplicationException(TApplicationException.ExceptionType.MissingResult, "BackupExecV2 failed: unknown result");
      }

      /// <summary>
      /// Takes the same VMBackupExecParam as BackupExec. Only the wire name "BackupExecV3" tells
      /// the server to call BackupExecV3 instead.
      /// </summary>
      public int BackupExecV3(int iTaskID, RPC.VM.VMBackupExecParam execParam)
      {
        send_BackupExecV3(iTaskID, execParam);
        return recv_BackupExecV3();
      }

      /// <summary>
      /// Serializes identically to send_BackupExec apart from the header and struct names, so the
      /// two requests are distinguishable only by message name.
      /// </summary>
      public void send_BackupExecV3(int iTaskID, RPC.VM.VMBackupExecParam execParam)
      {
        oprot_.WriteMessageBegin(new TMessage("BackupExecV3", TMessageType.Call, seqid_));
        BackupExecV3_args args = new BackupExecV3_args();
        args.ITaskID = iTaskID;
        args.ExecParam = execParam;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        oprot_.Transport.Flush();
      }

      /// <summary>
      /// Error handling matches the other int-returning calls: Exception headers are rethrown as
      /// TApplicationException, and a missing field 0 becomes MissingResult.
      /// </summary>
      public int recv_BackupExecV3()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        BackupExecV3_result result = new BackupExecV3_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        if (result.__isset.success) {
          return result.Success;
        }
        throw new TApplicationException(TApplicationException.ExceptionType.MissingResult, "BackupExecV3 failed: unknown result");
      }

      /// <summary>
      /// Sends a VMRestoreExecParam with the task id and returns the server's int result.
      /// </summary>
      public int RestoreExec(int iTaskID, RPC.VM.VMRestoreExecParam execParam)
      {
        send_RestoreExec(iTaskID, execParam);
        return recv_RestoreExec();
      }

      /// <summary>
      /// execParam goes out as field 2 only when it is non-null; the task id is field 1.
      /// </summary>
      public void send_RestoreExec(int iTaskID, RPC.VM.VMRestoreExecParam execParam)
      {
        oprot_.WriteMessageBegin(new TMessage("RestoreExec", TMessageType.Call, seqid_));
        RestoreExec_args args = new RestoreExec_args();
        args.ITaskID = iTaskID;
        args.ExecParam = execParam;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        oprot_.Transport.Flush();
      }

      /// <summary>
      /// Returns the decoded int or throws; it never returns a default value when the reply lacks a
      /// result.
      /// </summary>
      public int recv_RestoreExec()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        RestoreExec_result result = new RestoreExec_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        if (result.__isset.success) {
          return result.Success;
        }
        throw new TApplicationException(TApplicationException.ExceptionType.MissingResult, "RestoreExec failed: unknown result");
      }

      /// <summary>
      /// The V2 restore call, carrying a VMRestoreExecParamV2 rather than the V1 parameter type.
      /// </summary>
      public int RestoreExecV2(int iTaskID, RPC.VM.VMRestoreExecParamV2 execParam)
      {
        send_RestoreExecV2(iTaskID, execParam);
        return recv_RestoreExecV2();
      }

      /// <summary>
      /// Field ids 1 and 2 match what RestoreExecV2_args.Read expects on the server; changing them
      /// on one side would make the server skip the fields.
      /// </summary>
      public void send_RestoreExecV2(int iTaskID, RPC.VM.VMRestoreExecParamV2 execParam)
      {
        oprot_.WriteMessageBegin(new TMessage("RestoreExecV2", TMessageType.Call, seqid_));
        RestoreExecV2_args args = new RestoreExecV2_args();
        args.ITaskID = iTaskID;
        args.ExecParam = execParam;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        oprot_.Transport.Flush();
      }

      /// <summary>
      /// Reads RestoreExecV2_result, whose only recognized field is the I32 with id 0.
      /// </summary>
      public int recv_RestoreExecV2()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        RestoreExecV2_result result = new RestoreExecV2_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        if (result.__isset.success) {
          return result.Success;
        }
        throw new TApplicationException(TApplicationException.ExceptionType.MissingResult, "RestoreExecV2 failed: unknown result");
      }

      /// <summary>
      /// Shares VMRestoreExecParam with RestoreExec; the server selects RestoreExecV3 only by the
      /// message name.
      /// </summary>
      public int RestoreExecV3(int iTaskID, RPC.VM.VMRestoreExecParam execParam)
      {
        send_RestoreExecV3(iTaskID, execParam);
        return recv_RestoreExecV3();
      }

      /// <summary>
      /// Same wire layout as send_RestoreExec under the name "RestoreExecV3".
      /// </summary>
      public void send_RestoreExecV3(int iTaskID, RPC.VM.VMRestoreExecParam execParam)
      {
        oprot_.WriteMessageBegin(new TMessage("RestoreExecV3", TMessageType.Call, seqid_));
        RestoreExecV3_args args = new RestoreExecV3_args();
        args.ITaskID = iTaskID;
        args.ExecParam = execParam;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        oprot_.Transport.Flush();
      }

      /// <summary>
      /// A server that does not register "RestoreExecV3" answers with an UnknownMethod exception,
      /// which is read and thrown here.
      /// </summary>
      public int recv_RestoreExecV3()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        RestoreExecV3_result result = new RestoreExecV3_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        if (result.__isset.success) {
          return result.Success;
        }
        throw new TApplicationException(TApplicationException.ExceptionType.MissingResult, "RestoreExecV3 failed: unknown result");
      }

      /// <summary>
      /// Starts a fast restore for the task and returns the server's VMFastRestoreReturn struct.
      /// </summary>
      public RPC.VM.VMFastRestoreReturn FastRestoreExec(int iTaskID, RPC.VM.VMFastRestoreExecParam execParam)
      {
        send_FastRestoreExec(iTaskID, execParam);
        return recv_FastRestoreExec();
      }

      /// <summary>
      /// The parameter struct is VMFastRestoreExecParam, sent as field 2 when non-null.
      /// </summary>
      public void send_FastRestoreExec(int iTaskID, RPC.VM.VMFastRestoreExecParam execParam)
      {
        oprot_.WriteMessageBegin(new TMessage("FastRestoreExec", TMessageType.Call, seqid_));
        FastRestoreExec_args args = new FastRestoreExec_args();
        args.ITaskID = iTaskID;
        args.ExecParam = execParam;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        oprot_.Transport.Flush();
      }

      /// <summary>
      /// Success is a struct here, so a null result from the server's implementation is never sent,
      /// and this method throws MissingResult instead of returning null.
      /// </summary>
      public RPC.VM.VMFastRestoreReturn recv_FastRestoreExec()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        FastRestoreExec_result result = new FastRestoreExec_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        if (result.__isset.success) {
          return result.Success;
        }
        throw new TApplicationException(TApplicationException.ExceptionType.MissingResult, "FastRestoreExec failed: unknown result");
      }

      /// <summary>
      /// Takes a VMFastRestoreDeleteParam but, unlike FastRestoreExec, returns a plain int.
      /// </summary>
      public int FastRestoreDelete(int iTaskID, RPC.VM.VMFastRestoreDeleteParam execParam)
      {
        send_FastRestoreDelete(iTaskID, execParam);
        return recv_FastRestoreDelete();
      }

      /// <summary>
      /// Writes the task id and the delete parameters under the name "FastRestoreDelete".
      /// </summary>
      public void send_FastRestoreDelete(int iTaskID, RPC.VM.VMFastRestoreDeleteParam execParam)
      {
        oprot_.WriteMessageBegin(new TMessage("FastRestoreDelete", TMessageType.Call, seqid_));
        FastRestoreDelete_args args = new FastRestoreDelete_args();
        args.ITaskID = iTaskID;
        args.ExecParam = execParam;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        oprot_.Transport.Flush();
      }

      /// <summary>
      /// Because the result is an int, a server value of 0 is returned normally and not treated as
      /// missing.
      /// </summary>
      public int recv_FastRestoreDelete()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        FastRestoreDelete_result result = new FastRestoreDelete_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        if (result.__isset.success) {
          return result.Success;
        }
        throw new TApplicationException(TApplicationException.ExceptionType.MissingResult, "FastRestoreDelete failed: unknown result");
      }

      /// <summary>
      /// Sends a relocation request for the task and returns the server's VMRelocateReturn struct.
      /// </summary>
      public RPC.VM.VMRelocateReturn RelocateVMachine(int iTaskID, RPC.VM.VMRelocateExecParam execParam)
      {
        send_RelocateVMachine(iTaskID, execParam);
        return recv_RelocateVMachine();
      }

      /// <summary>
      /// Field layout matches the other task calls: I32 task id as field 1, parameter struct as
      /// field 2 if non-null.
      /// </summary>
      public void send_RelocateVMachine(int iTaskID, RPC.VM.VMRelocateExecParam execParam)
      {
        oprot_.WriteMessageBegin(new TMessage("RelocateVMachine", TMessageType.Call, seqid_));
        RelocateVMachine_args args = new RelocateVMachine_args();
        args.ITaskID = iTaskID;
        args.ExecParam = execParam;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        oprot_.Transport.Flush();
      }

      /// <summary>
      /// Like recv_FastRestoreExec, a null struct result on the server side shows up here as
      /// MissingResult.
      /// </summary>
      public RPC.VM.VMRelocateReturn recv_RelocateVMachine()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        RelocateVMachine_result result = new RelocateVMachine_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        if (result.__isset.success) {
          return result.Success;
        }
        throw new TApplicationException(TApplicationException.ExceptionType.MissingResult, "RelocateVMachine failed: unknown result");
      }

      /// <summary>
      /// Sends a task id and a status value and returns the server's int result.
      /// </summary>
      public int SetTaskStat(int iTaskID, int iStat)
      {
        send_SetTaskStat(iTaskID, iStat);
        return recv_SetTaskStat();
      }

      /// <summary>
      /// Both ints are written unconditionally, so unlike the other calls no argument can be left
      /// out of this request.
      /// </summary>
      public void send_SetTaskStat(int iTaskID, int iStat)
      {
        oprot_.WriteMessageBegin(new TMessage("SetTaskStat", TMessageType.Call, seqid_));
        SetTaskStat_args args = new SetTaskStat_args();
        args.ITaskID = iTaskID;
        args.IStat = iStat;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        oprot_.Transport.Flush();
      }

      /// <summary>
      /// The last of the twelve reply readers; it follows the same Exception, Success and
      /// MissingResult order as the rest.
      /// </summary>
      public int recv_SetTaskStat()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        SetTaskStat_result result = new SetTaskStat_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        if (result.__isset.success) {
          return result.Success;
        }
        throw new TApplicationException(TApplicationException.ExceptionType.MissingResult, "SetTaskStat failed: unknown result");
      }

    }

    /// <summary>
    /// Handles exactly one request per Process call. It reads the header, finds the handler
    /// registered under the message name, and lets that handler read the arguments, call the ISync
    /// implementation and write the reply.
    /// </summary>
    public class Processor : TProcessor {
      /// <summary>
      /// Registers all twelve handlers under the same names the Client writes; a name missing here
      /// makes Process answer with UnknownMethod.
      /// </summary>
      public Processor(ISync iface)
      {
        iface_ = iface;
        // Lookups are exact, case-sensitive matches on TMessage.Name, because the dictionary uses
        // the default string comparer.
        processMap_["GetVCenter"] = GetVCenter_Process;
        processMap_["GetVMDetail"] = GetVMDetail_Process;
        processMap_["BackupExec"] = BackupExec_Process;
        processMap_["BackupExecV2"] = BackupExecV2_Process;
        processMap_["BackupExecV3"] = BackupExecV3_Process;
        processMap_["RestoreExec"] = RestoreExec_Process;
        processMap_["RestoreExecV2"] = RestoreExecV2_Process;
        processMap_["RestoreExecV3"] = RestoreExecV3_Process;
        processMap_["FastRestoreExec"] = FastRestoreExec_Process;
        processMap_["FastRestoreDelete"] = FastRestoreDelete_Process;
        processMap_["RelocateVMachine"] = RelocateVMachine_Process;
        processMap_["SetTaskStat"] = SetTaskStat_Process;
      }

      /// <summary>
      /// Each handler receives the request's sequence id so it can echo it in the reply header.
      /// </summary>
      protected delegate void ProcessFunction(int seqid, TProtocol iprot, TProtocol oprot);
      /// <summary>
      /// Every handler calls this one implementation, and the Processor adds no locking around
      /// those calls.
      /// </summary>
      private ISync iface_;
      /// <summary>
      /// Filled only in the constructor; protected, so a subclass can add or replace entries.
      /// </summary>
      protected Dictionary<string, ProcessFunction> processMap_ = new Dictionary<string, ProcessFunction>();

      /// <summary>
      /// Returns false only when an IOException escapes while handling the message. An unknown
      /// method name still returns true once the error reply has been sent.
      /// </summary>
      public bool Process(TProtocol iprot, TProtocol oprot)
      {
        try
        {
          // Only the header is read here; the argument struct stays on the input for the chosen
          // handler.
          TMessage msg = iprot.ReadMessageBegin();
          ProcessFunction fn;
          // TryGetValue leaves fn null on a miss, and the check below relies on that.
          processMap_.TryGetValue(msg.Name, out fn);
          if (fn == null) {
            // The unread argument struct is skipped so the input ends after this message;
            // otherwise the next Process call would try to parse argument bytes as a header.
            TProtocolUtil.Skip(iprot, TType.Struct);
            iprot.ReadMessageEnd();
            // The reply reuses the request's name and sequence id, so the client's recv_ method
            // sees an Exception message and throws this error.
            TApplicationException x = new TApplicationException (TApplicationException.ExceptionType.UnknownMethod, "Invalid method name: '"+msg.Name+"'");
            oprot.WriteMessageBegin(new TMessage(msg.Name, TMessageType.Exception, msg.SeqID));
            x.Write(oprot);
            oprot.WriteMessageEnd();
            oprot.Transport.Flush();
            // Returning true keeps serving the connection after a bad method name.
            return true;
          }
          // The handler does all remaining reading and writing for this message, including the
          // flush.
          fn(msg.SeqID, iprot, oprot);
        }
        catch (IOException)
        {
          // An IOException from reading or writing ends processing for this connection by
          // returning false; other exception types propagate out of Process.
          return false;
        }
        return true;
      }

      /// <summary>
      /// Reads the arguments, calls GetVCenter on the implementation, and writes either a Reply or
      /// an Exception message with the request's sequence id.
      /// </summary>
      public void GetVCenter_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        GetVCenter_args args = new GetVCenter_args();
        // Reading sits outside the try, so a malformed request is not answered with InternalError.
        // The exception leaves this handler, and Process catches it only if it is an IOException.
        args.Read(iprot);
        iprot.ReadMessageEnd();
        GetVCenter_result result = new GetVCenter_result();
        try
        {
          // The implementation runs before the reply header is written, so if it throws, nothing
          // is on the output yet and the catch block can start a clean Exception message.
          result.Success = iface_.GetVCenter(args.AddMsg);
          oprot.WriteMessageBegin(new TMessage("GetVCenter", TMessageType.Reply, seqid)); 
          result.Write(oprot);
        }
        catch (TTransportException)
        {
          // Transport failures are rethrown rather than reported, since a reply could not be
          // delivered over the failed transport anyway.
          throw;
        }
        catch (Exception ex)
        {
          // The full exception text goes only to standard error; the client receives just the
          // fixed InternalError message.
          Console.Error.WriteLine("Error occurred in processor:");
          Console.Error.WriteLine(ex.ToString());
          TApplicationException x = new TApplicationException(TApplicationException.ExceptionType.InternalError," Internal error.");
          oprot.WriteMessageBegin(new TMessage("GetVCenter", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        // Runs on both the Reply and the Exception path, ending whichever single message was
        // begun.
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

      /// <summary>
      /// Dispatches GetVMDetail. A missing or mistyped theVM field reaches the implementation as
      /// null rather than being rejected here.
      /// </summary>
      public void GetVMDetail_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        GetVMDetail_args args = new GetVMDetail_args();
        // Decodes GetVMDetail_args from the input before the message end is consumed, so the input
        // is left at the next message boundary.
        args.Read(iprot);
        iprot.ReadMessageEnd();
        GetVMDetail_result result = new GetVMDetail_result();
        try
        {
          // Assigning Success sets the isset flag even when the implementation returns null.
          // GetVMDetail_result.Write still leaves the field out in that case.
          result.Success = iface_.GetVMDetail(args.TheVM);
          oprot.WriteMessageBegin(new TMessage("GetVMDetail", TMessageType.Reply, seqid)); 
          result.Write(oprot);
        }
        catch (TTransportException)
        {
          throw;
        }
        catch (Exception ex)
        {
          // Logs to standard error only. The client sees just InternalError with the generic text.
          Console.Error.WriteLine("Error occurred in processor:");
          Console.Error.WriteLine(ex.ToString());
          TApplicationException x = new TApplicationException(TApplicationException.ExceptionType.InternalError," Internal error.");
          oprot.WriteMessageBegin(new TMessage("GetVMDetail", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        // The flush sends the reply now, because the client is blocked in recv_GetVMDetail.
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

      /// <summary>
      /// Dispatches BackupExec with the decoded task id and parameter struct.
      /// </summary>
      public void BackupExec_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        BackupExec_args args = new BackupExec_args();
        // If field 1 was absent, ITaskID keeps its default of 0, and the implementation cannot
        // distinguish that from an explicit 0.
        args.Read(iprot);
        iprot.ReadMessageEnd();
        BackupExec_result result = new BackupExec_result();
        try
        {
          // The int result is stored through Success, so the reply carries field 0 even for a
          // result of 0.
          result.Success = iface_.BackupExec(args.ITaskID, args.ExecParam);
          oprot.WriteMessageBegin(new TMessage("BackupExec", TMessageType.Reply, seqid)); 
          result.Write(oprot);
        }
        catch (TTransportException)
        {
          // Rethrown unchanged, so a broken transport aborts this request with no reply attempt.
          throw;
        }
        catch (Exception ex)
        {
          Console.Error.WriteLine("Error occurred in processor:");
          Console.Error.WriteLine(ex.ToString());
          TApplicationException x = new TApplicationException(TApplicationException.ExceptionType.InternalError," Internal error.");
          oprot.WriteMessageBegin(new TMessage("BackupExec", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        // Closes the Reply or Exception message begun in the try or catch block.
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

      /// <summary>
      /// Dispatches BackupExecV2, whose ExecParam is read as VMBackupExecParamV2.
      /// </summary>
      public void BackupExecV2_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        BackupExecV2_args args = new BackupExecV2_args();
        args.Read(iprot);
        iprot.ReadMessageEnd();
        BackupExecV2_result result = new BackupExecV2_result();
        try
        {
          // Calls the V2 method of the implementation; a null ExecParam is passed through if the
          // client left field 2 out.
          result.Success = iface_.BackupExecV2(args.ITaskID, args.ExecParam);
          oprot.WriteMessageBegin(new TMessage("BackupExecV2", TMessageType.Reply, seqid)); 
          result.Write(oprot);
        }
        catch (TTransportException)
        {
          throw;
        }
        catch (Exception ex)
        {
          // The exception is written to standard error with its stack trace, then replaced by a
          // generic InternalError on the wire.
          Console.Error.WriteLine("Error occurred in processor:");
          Console.Error.WriteLine(ex.ToString());
          TApplicationException x = new TApplicationException(TApplicationException.ExceptionType.InternalError," Internal error.");
          oprot.WriteMessageBegin(new TMessage("BackupExecV2", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        // Both paths finish the reply message here and flush it to the transport.
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

      /// <summary>
      /// Dispatches BackupExecV3. Its arguments decode exactly like BackupExec's, and only the
      /// registered name routes here.
      /// </summary>
      public void BackupExecV3_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        BackupExecV3_args args = new BackupExecV3_args();
        args.Read(iprot);
        iprot.ReadMessageEnd();
        BackupExecV3_result result = new BackupExecV3_result();
        try
        {
          // The V3 implementation method receives a VMBackupExecParam, the same type
          // BackupExec_Process passes.
          result.Success = iface_.BackupExecV3(args.ITaskID, args.ExecParam);
          oprot.WriteMessageBegin(new TMessage("BackupExecV3", TMessageType.Reply, seqid)); 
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
          // InternalError is the only error kind this handler produces; the client cannot tell
          // which implementation exception occurred.
          TApplicationException x = new TApplicationException(TApplicationException.ExceptionType.InternalError," Internal error.");
          oprot.WriteMessageBegin(new TMessage("BackupExecV3", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        // Ends the message for either outcome, then flushes.
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

      /// <summary>
      /// Dispatches RestoreExec with the task id and a VMRestoreExecParam.
      /// </summary>
      public void RestoreExec_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        RestoreExec_args args = new RestoreExec_args();
        // A struct field arriving with a non-Struct type is skipped during this read, leaving
        // ExecParam null for the implementation.
        args.Read(iprot);
        iprot.ReadMessageEnd();
        RestoreExec_result result = new RestoreExec_result();
        try
        {
          // Whatever int the implementation returns is sent back as field 0 of RestoreExec_result.
          result.Success = iface_.RestoreExec(args.ITaskID, args.ExecParam);
          oprot.WriteMessageBegin(new TMessage("RestoreExec", TMessageType.Reply, seqid)); 
          result.Write(oprot);
        }
        catch (TTransportException)
        {
          // Transport exceptions leave the handler; the client then gets no reply for this call.
          throw;
        }
        catch (Exception ex)
        {
          Console.Error.WriteLine("Error occurred in processor:");
          Console.Error.WriteLine(ex.ToString());
          TApplicationException x = new TApplicationException(TApplicationException.ExceptionType.InternalError," Internal error.");
          oprot.WriteMessageBegin(new TMessage("RestoreExec", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        // Every normal or handled path ends here, so exactly one message is written per request.
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

      /// <summary>
      /// Dispatches RestoreExecV2, decoding ExecParam as VMRestoreExecParamV2.
      /// </summary>
      public void RestoreExecV2_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        RestoreExecV2_args args = new RestoreExecV2_args();
        args.Read(iprot);
        iprot.ReadMessageEnd();
        RestoreExecV2_result result = new RestoreExecV2_result();
        try
        {
          // Calls the V2 restore method with whatever was decoded, including null or a default
          // task id of 0.
          result.Success = iface_.RestoreExecV2(args.ITaskID, args.ExecParam);
          oprot.WriteMessageBegin(new TMessage("RestoreExecV2", TMessageType.Reply, seqid)); 
          result.Write(oprot);
        }
        catch (TTransportException)
        {
          throw;
        }
        catch (Exception ex)
        {
          // Error details stay in the server's standard error stream.
          Console.Error.WriteLine("Error occurred in processor:");
          Console.Error.WriteLine(ex.ToString());
          TApplicationException x = new TApplicationException(TApplicationException.ExceptionType.InternalError," Internal error.");
          oprot.WriteMessageBegin(new TMessage("RestoreExecV2", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        // Closes the reply message so the client's ReadMessageEnd in recv_RestoreExecV2 succeeds.
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

      /// <summary>
      /// Dispatches RestoreExecV3. Its arguments are read as VMRestoreExecParam, the same as
      /// RestoreExec.
      /// </summary>
      public void RestoreExecV3_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        RestoreExecV3_args args = new RestoreExecV3_args();
        args.Read(iprot);
        iprot.ReadMessageEnd();
        RestoreExecV3_result result = new RestoreExecV3_result();
        try
        {
          // The distinct implementation method is chosen only because the request arrived under
          // the name "RestoreExecV3".
          result.Success = iface_.RestoreExecV3(args.ITaskID, args.ExecParam);
          oprot.WriteMessageBegin(new TMessage("RestoreExecV3", TMessageType.Reply, seqid)); 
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
          // The reply header keeps the method name and sequence id so the client pairs it with its
          // call.
          TApplicationException x = new TApplicationException(TApplicationException.ExceptionType.InternalError," Internal error.");
          oprot.WriteMessageBegin(new TMessage("RestoreExecV3", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        // Shared tail for both outcomes: end the message and flush.
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

      /// <summary>
      /// Dispatches FastRestoreExec, whose result is a VMFastRestoreReturn struct.
      /// </summary>
      public void FastRestoreExec_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        FastRestoreExec_args args = new FastRestoreExec_args();
        args.Read(iprot);
        iprot.ReadMessageEnd();
        FastRestoreExec_result result = new FastRestoreExec_result();
        try
        {
          // If the implementation returns null, the flag is still set, but
          // FastRestoreExec_result.Write omits field 0 and the client throws MissingResult.
          result.Success = iface_.FastRestoreExec(args.ITaskID, args.ExecParam);
          oprot.WriteMessageBegin(new TMessage("FastRestoreExec", TMessageType.Reply, seqid)); 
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
          // Any exception other than a transport one becomes this InternalError reply.
          TApplicationException x = new TApplicationException(TApplicationException.ExceptionType.InternalError," Internal error.");
          oprot.WriteMessageBegin(new TMessage("FastRestoreExec", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        // Ends the message begun in whichever branch ran.
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

      /// <summary>
      /// Dispatches FastRestoreDelete with a VMFastRestoreDeleteParam and returns an int.
      /// </summary>
      public void FastRestoreDelete_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        FastRestoreDelete_args args = new FastRestoreDelete_args();
        args.Read(iprot);
        iprot.ReadMessageEnd();
        FastRestoreDelete_result result = new FastRestoreDelete_result();
        try
        {
          // The int result is always written into the reply when this line completes, because int
          // results are tracked by the isset flag only.
          result.Success = iface_.FastRestoreDelete(args.ITaskID, args.ExecParam);
          oprot.WriteMessageBegin(new TMessage("FastRestoreDelete", TMessageType.Reply, seqid)); 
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
          // The client receives InternalError, and recv_FastRestoreDelete throws it as a
          // TApplicationException.
          TApplicationException x = new TApplicationException(TApplicationException.ExceptionType.InternalError," Internal error.");
          oprot.WriteMessageBegin(new TMessage("FastRestoreDelete", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        // Ends and flushes the reply.
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

      /// <summary>
      /// Dispatches RelocateVMachine, whose result is a VMRelocateReturn struct.
      /// </summary>
      public void RelocateVMachine_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        RelocateVMachine_args args = new RelocateVMachine_args();
        args.Read(iprot);
        iprot.ReadMessageEnd();
        RelocateVMachine_result result = new RelocateVMachine_result();
        try
        {
          // A null result is sent as a reply without field 0, which the client reports as
          // MissingResult.
          result.Success = iface_.RelocateVMachine(args.ITaskID, args.ExecParam);
          oprot.WriteMessageBegin(new TMessage("RelocateVMachine", TMessageType.Reply, seqid)); 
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
          // The generic InternalError hides the implementation's exception type and message from
          // the client.
          TApplicationException x = new TApplicationException(TApplicationException.ExceptionType.InternalError," Internal error.");
          oprot.WriteMessageBegin(new TMessage("RelocateVMachine", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        // Finishes the reply for both branches.
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

      /// <summary>
      /// Dispatches SetTaskStat with two decoded ints; either defaults to 0 if its field was absent
      /// or mistyped.
      /// </summary>
      public void SetTaskStat_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        SetTaskStat_args args = new SetTaskStat_args();
        args.Read(iprot);
        iprot.ReadMessageEnd();
        SetTaskStat_result result = new SetTaskStat_result();
        try
        {
          // The implementation's int result becomes field 0 of the reply.
          result.Success = iface_.SetTaskStat(args.ITaskID, args.IStat);
          oprot.WriteMessageBegin(new TMessage("SetTaskStat", TMessageType.Reply, seqid)); 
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
          // Replaces any implementation exception with the generic InternalError sent to the
          // client.
          TApplicationException x = new TApplicationException(TApplicationException.ExceptionType.InternalError," Internal error.");
          oprot.WriteMessageBegin(new TMessage("SetTaskStat", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        // Ends the last handler's message and flushes it to the client.
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

    }

    [Serializable]
    public partial class GetVCenter_args : TBase
    {
      /// <summary>
      /// Field 1 of the GetVCenter request. It is left out of the message when null, and on read it
      /// stays null unless a Struct-typed field 1 arrives.
      /// </summary>
      public RPC.MSG.MsgAddVCenter AddMsg { get; set; }

      public GetVCenter_args() {
      }

      /// <summary>
      /// Reads fields until Stop, in any order. Field 1 with Struct type becomes AddMsg; any other
      /// id, or field 1 with another type, is skipped, so extra fields from a peer with a wider
      /// definition do not break decoding.
      /// </summary>
      public void Read (TProtocol iprot)
      {
        // The depth counter lets the protocol refuse structs nested too deeply; the finally block
        // undoes it even when reading throws.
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
                if (field.Type == TType.Struct) {
                  // A fresh instance is created before reading, so a repeated field 1 replaces any
                  // earlier value rather than merging into it.
                  AddMsg = new RPC.MSG.MsgAddVCenter();
                  AddMsg.Read(iprot);
                } else { 
                  // A type mismatch is skipped rather than treated as an error, leaving AddMsg as
                  // it was.
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              default: 
                TProtocolUtil.Skip(iprot, field.Type);
                break;
            }
            // Each field's end is read whether it was decoded or skipped, which keeps field-framed
            // protocols in step.
            iprot.ReadFieldEnd();
          }
          iprot.ReadStructEnd();
        }
        finally
        {
          iprot.DecrementRecursionDepth();
        }
      }

      /// <summary>
      /// Writes AddMsg as field 1 if present, then the Stop marker.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("GetVCenter_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          // Omitting a null field is what makes a null argument arrive as null on the server.
          if (AddMsg != null) {
            field.Name = "addMsg";
            field.Type = TType.Struct;
            field.ID = 1;
            oprot.WriteFieldBegin(field);
            AddMsg.Write(oprot);
            oprot.WriteFieldEnd();
          }
          // The Stop marker ends the struct; Read's loop depends on it to terminate.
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
    public partial class GetVCenter_result : TBase
    {
      /// <summary>
      /// Backing field; read it through Success so the presence flag stays consistent.
      /// </summary>
      private RPC.VM.VMCenter _success;

      public RPC.VM.VMCenter Success
      {
        get
        {
          return _success;
        }
        set
        {
          // Any assignment, including null, marks the result as present; the flag is never cleared
          // in this class.
          __isset.success = true;
          this._success = value;
        }
      }

      /// <summary>
      /// Public so that the client's recv_GetVCenter can test whether field 0 was actually decoded.
      /// </summary>
      public Isset __isset;
      [Serializable]
      public struct Isset {
        public bool success;
      }

      public GetVCenter_result() {
      }

      /// <summary>
      /// Only field 0 is recognized. A reply containing just the Stop marker leaves __isset.success
      /// false.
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
              // Result values use id 0, separate from the argument ids that start at 1.
              case 0:
                if (field.Type == TType.Struct) {
                  Success = new RPC.VM.VMCenter();
                  Success.Read(iprot);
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

      /// <summary>
      /// Writes field 0 only when a non-null result was set, then the Stop marker.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("GetVCenter_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          // Both checks are needed. The flag is set even when an implementation returned null, and
          // without the null check Success.Write would be called on null; instead the field is
          // omitted and the client reports MissingResult.
          if (this.__isset.success && Success != null) {
            field.Name = "Success";
            field.Type = TType.Struct;
            field.ID = 0;
            oprot.WriteFieldBegin(field);
            Success.Write(oprot);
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
    public partial class GetVMDetail_args : TBase
    {
      /// <summary>
      /// Field 1 of the GetVMDetail request; null when the client sent no field 1 or sent it with a
      /// non-Struct type.
      /// </summary>
      public RPC.MSG.MsgGetVMDetailFromVHost TheVM { get; set; }

      public GetVMDetail_args() {
      }

      /// <summary>
      /// Same decoding loop as the other argument structs, recognizing only id 1 as a Struct.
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
                if (field.Type == TType.Struct) {
                  // A new MsgGetVMDetailFromVHost is built and filled from the stream; a duplicate
                  // field 1 replaces the earlier one.
                  TheVM = new RPC.MSG.MsgGetVMDetailFromVHost();
                  TheVM.Read(iprot);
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

      /// <summary>
      /// Sends theVM as field 1 when non-null; an empty struct apart from Stop is written when it
      /// is null.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("GetVMDetail_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          if (TheVM != null) {
            field.Name = "theVM";
            field.Type = TType.Struct;
            field.ID = 1;
            oprot.WriteFieldBegin(field);
            TheVM.Write(oprot);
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
    public partial class GetVMDetail_result : TBase
    {
      /// <summary>
      /// Holds the ResponseGetVMDetail decoded from, or to be sent in, field 0.
      /// </summary>
      private RPC.MSG.ResponseGetVMDetail _success;

      public RPC.MSG.ResponseGetVMDetail Success
      {
        get
        {
          return _success;
        }
        set
        {
          // Setting the property is the only way the presence flag becomes true.
          __isset.success = true;
          this._success = value;
        }
      }

      /// <summary>
      /// Checked by recv_GetVMDetail to decide between returning Success and throwing
      /// MissingResult.
      /// </summary>
      public Isset __isset;
      [Serializable]
      public struct Isset {
        public bool success;
      }

      public GetVMDetail_result() {
      }

      /// <summary>
      /// Reads field 0 as a ResponseGetVMDetail and skips everything else.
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
                if (field.Type == TType.Struct) {
                  Success = new RPC.MSG.ResponseGetVMDetail();
                  Success.Read(iprot);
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
          TStruct struc = new TStruct("GetVMDetail_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          // A null response is not written even though the flag is set, so the client throws
          // MissingResult rather than returning null.
          if (this.__isset.success && Success != null) {
            field.Name = "Success";
            field.Type = TType.Struct;
            field.ID = 0;
            oprot.WriteFieldBegin(field);
            Success.Write(oprot);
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
    public partial class BackupExec_args : TBase
    {
      /// <summary>
      /// Field 1; an int, so an absent field leaves it at 0 rather than null.
      /// </summary>
      public int ITaskID { get; set; }
      /// <summary>
      /// Field 2; null when absent or sent with the wrong type.
      /// </summary>
      public RPC.VM.VMBackupExecParam ExecParam { get; set; }

      public BackupExec_args() {
      }

      /// <summary>
      /// Reads the task id from an I32 field 1 and the parameters from a Struct field 2, skipping
      /// anything else, so fields may arrive in either order.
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
                // Only an I32 is accepted for the task id; any other type at id 1 is skipped and
                // ITaskID stays 0.
                if (field.Type == TType.I32) {
                  ITaskID = iprot.ReadI32();
                } else { 
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              case 2:
                if (field.Type == TType.Struct) {
                  ExecParam = new RPC.VM.VMBackupExecParam();
                  ExecParam.Read(iprot);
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

      /// <summary>
      /// The task id is written unconditionally; execParam only when non-null.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("BackupExec_args");
          oprot.WriteStructBegin(struc);
          // One TField instance is reused for both fields, with each property reset before every
          // WriteFieldBegin.
          TField field = new TField();
          field.Name = "iTaskID";
          field.Type = TType.I32;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITaskID);
          oprot.WriteFieldEnd();
          if (ExecParam != null) {
            field.Name = "execParam";
            field.Type = TType.Struct;
            field.ID = 2;
            oprot.WriteFieldBegin(field);
            ExecParam.Write(oprot);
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
    public partial class BackupExec_result : TBase
    {
      /// <summary>
      /// Backing store for the int result; 0 until set.
      /// </summary>
      private int _success;

      public int Success
      {
        get
        {
          return _success;
        }
        set
        {
          // The flag, not the value, records presence, so a result of 0 is distinguishable from no
          // result.
          __isset.success = true;
          this._success = value;
        }
      }

      public Isset __isset;
      [Serializable]
      public struct Isset {
        public bool success;
      }

      public BackupExec_result() {
      }

      /// <summary>
      /// Accepts field 0 only as an I32; a value of another type is skipped and the flag stays
      /// false.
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
                if (field.Type == TType.I32) {
                  Success = iprot.ReadI32();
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
          TStruct struc = new TStruct("BackupExec_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          // Only the flag is checked because an int cannot be null; a handler returning 0 still
          // sends field 0 with value 0.
          if (this.__isset.success) {
            field.Name = "Success";
            field.Type = TType.I32;
            field.ID = 0;
            oprot.WriteFieldBegin(field);
            oprot.WriteI32(Success);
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
    public partial class BackupExecV2_args : TBase
    {
      /// <summary>
      /// Task id for BackupExecV2, field 1.
      /// </summary>
      public int ITaskID { get; set; }
      /// <summary>
      /// Field 2 holds the V2 parameter type, so a VMBackupExecParam sent here would be decoded
      /// with the V2 struct's reader.
      /// </summary>
      public RPC.VM.VMBackupExecParamV2 ExecParam { get; set; }

      public BackupExecV2_args() {
      }

      /// <summary>
      /// Same loop as BackupExec_args, except that field 2 is decoded as VMBackupExecParamV2.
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
                if (field.Type == TType.I32) {
                  ITaskID = iprot.ReadI32();
                } else { 
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              case 2:
                if (field.Type == TType.Struct) {
                  // A repeated field 2 discards the earlier struct in favour of a new one.
                  ExecParam = new RPC.VM.VMBackupExecParamV2();
                  ExecParam.Read(iprot);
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

      /// <summary>
      /// Writes the task id as field 1 and, if set, the V2 parameters as field 2.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("BackupExecV2_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          field.Name = "iTaskID";
          field.Type = TType.I32;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITaskID);
          oprot.WriteFieldEnd();
          if (ExecParam != null) {
            field.Name = "execParam";
            field.Type = TType.Struct;
            field.ID = 2;
            oprot.WriteFieldBegin(field);
            ExecParam.Write(oprot);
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
    public partial class BackupExecV2_result : TBase
    {
      /// <summary>
      /// Holds the int returned by BackupExecV2.
      /// </summary>
      private int _success;

      public int Success
      {
        get
        {
          return _success;
        }
        set
        {
          // Marks field 0 as present for Write and for the client's check.
          __isset.success = true;
          this._success = value;
        }
      }

      public Isset __isset;
      [Serializable]
      public struct Isset {
        public bool success;
      }

      public BackupExecV2_result() {
      }

      /// <summary>
      /// Decodes field 0 as an I32 and ignores other fields.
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
                if (field.Type == TType.I32) {
                  Success = iprot.ReadI32();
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
          TStruct struc = new TStruct("BackupExecV2_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          // Sends field 0 whenever a value was assigned, including 0.
          if (this.__isset.success) {
            field.Name = "Success";
            field.Type = TType.I32;
            field.ID = 0;
            oprot.WriteFieldBegin(field);
            oprot.WriteI32(Success);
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
    public partial class BackupExecV3_args : TBase
    {
      /// <summary>
      /// Task id for BackupExecV3, field 1.
      /// </summary>
      public int ITaskID { get; set; }
      /// <summary>
      /// Same parameter type as BackupExec_args.ExecParam; the two structs differ only in their
      /// names.
      /// </summary>
      public RPC.VM.VMBackupExecParam ExecParam { get; set; }

      public BackupExecV3_args() {
      }

      /// <summary>
      /// Identical decoding to BackupExec_args: I32 at id 1, VMBackupExecParam at id 2, everything
      /// else skipped.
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
                if (field.Type == TType.I32) {
                  ITaskID = iprot.ReadI32();
                } else { 
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              case 2:
                if (field.Type == TType.Struct) {
                  ExecParam = new RPC.VM.VMBackupExecParam();
                  ExecParam.Read(iprot);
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

      /// <summary>
      /// Writes the same field layout as BackupExec_args under the struct name "BackupExecV3_args".
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("BackupExecV3_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          field.Name = "iTaskID";
          field.Type = TType.I32;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITaskID);
          oprot.WriteFieldEnd();
          if (ExecParam != null) {
            field.Name = "execParam";
            field.Type = TType.Struct;
            field.ID = 2;
            oprot.WriteFieldBegin(field);
            ExecParam.Write(oprot);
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
    public partial class BackupExecV3_result : TBase
    {
      /// <summary>
      /// Holds the int returned by BackupExecV3.
      /// </summary>
      private int _success;

      public int Success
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

      public BackupExecV3_result() {
      }

      /// <summary>
      /// Reads only an I32 field 0 into Success.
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
                if (field.Type == TType.I32) {
                  Success = iprot.ReadI32();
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
          TStruct struc = new TStruct("BackupExecV3_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          // A set flag is enough to send the value, since ints need no null check.
          if (this.__isset.success) {
            field.Name = "Success";
            field.Type = TType.I32;
            field.ID = 0;
            oprot.WriteFieldBegin(field);
            oprot.WriteI32(Success);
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
    public partial class RestoreExec_args : TBase
    {
      /// <summary>
      /// Task id for RestoreExec, field 1.
      /// </summary>
      public int ITaskID { get; set; }
      /// <summary>
      /// Restore parameters, field 2; null if the request carried none.
      /// </summary>
      public RPC.VM.VMRestoreExecParam ExecParam { get; set; }

      public RestoreExec_args() {
      }

      /// <summary>
      /// Loops until Stop, filling ITaskID from an I32 at id 1 and ExecParam from a Struct at id 2.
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
                if (field.Type == TType.I32) {
                  ITaskID = iprot.ReadI32();
                } else { 
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              case 2:
                if (field.Type == TType.Struct) {
                  // A new VMRestoreExecParam reads its own fields, nested one level deeper in the
                  // recursion count.
                  ExecParam = new RPC.VM.VMRestoreExecParam();
                  ExecParam.Read(iprot);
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

      /// <summary>
      /// Task id first, then the optional parameter struct, then Stop.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("RestoreExec_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          field.Name = "iTaskID";
          field.Type = TType.I32;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITaskID);
          oprot.WriteFieldEnd();
          if (ExecParam != null) {
            field.Name = "execParam";
            field.Type = TType.Struct;
            field.ID = 2;
            oprot.WriteFieldBegin(field);
            ExecParam.Write(oprot);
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
    public partial class RestoreExec_result : TBase
    {
      /// <summary>
      /// Holds the int returned by RestoreExec.
      /// </summary>
      private int _success;

      public int Success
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

      public RestoreExec_result() {
      }

      /// <summary>
      /// Field 0 as I32 is the only value kept; other ids are skipped.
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
                if (field.Type == TType.I32) {
                  Success = iprot.ReadI32();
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
          TStruct struc = new TStruct("RestoreExec_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          // Writes the result when it has been assigned, whatever its value.
          if (this.__isset.success) {
            field.Name = "Success";
            field.Type = TType.I32;
            field.ID = 0;
            oprot.WriteFieldBegin(field);
            oprot.WriteI32(Success);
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
    public partial class RestoreExecV2_args : TBase
    {
      /// <summary>
      /// Task id for RestoreExecV2, field 1.
      /// </summary>
      public int ITaskID { get; set; }
      /// <summary>
      /// Field 2 holds the V2 restore parameter type.
      /// </summary>
      public RPC.VM.VMRestoreExecParamV2 ExecParam { get; set; }

      public RestoreExecV2_args() {
      }

      /// <summary>
      /// Decodes field 2 with VMRestoreExecParamV2's reader; mismatched types are skipped.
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
                if (field.Type == TType.I32) {
                  ITaskID = iprot.ReadI32();
                } else { 
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              case 2:
                if (field.Type == TType.Struct) {
                  ExecParam = new RPC.VM.VMRestoreExecParamV2();
                  ExecParam.Read(iprot);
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

      /// <summary>
      /// Same layout as the other task arguments: I32 id 1, then the optional Struct at id 2.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("RestoreExecV2_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          field.Name = "iTaskID";
          field.Type = TType.I32;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITaskID);
          oprot.WriteFieldEnd();
          if (ExecParam != null) {
            field.Name = "execParam";
            field.Type = TType.Struct;
            field.ID = 2;
            oprot.WriteFieldBegin(field);
            ExecParam.Write(oprot);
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
    public partial class RestoreExecV2_result : TBase
    {
      /// <summary>
      /// Holds the int returned by RestoreExecV2.
      /// </summary>
      private int _success;

      public int Success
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

      public RestoreExecV2_result() {
      }

      /// <summary>
      /// Recognizes only an I32 at id 0.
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
                if (field.Type == TType.I32) {
                  Success = iprot.ReadI32();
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
          TStruct struc = new TStruct("RestoreExecV2_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          // Presence is decided by the flag alone.
          if (this.__isset.success) {
            field.Name = "Success";
            field.Type = TType.I32;
            field.ID = 0;
            oprot.WriteFieldBegin(field);
            oprot.WriteI32(Success);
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
    public partial class RestoreExecV3_args : TBase
    {
      /// <summary>
      /// Task id for RestoreExecV3, field 1.
      /// </summary>
      public int ITaskID { get; set; }
      /// <summary>
      /// Same parameter type as RestoreExec_args.ExecParam.
      /// </summary>
      public RPC.VM.VMRestoreExecParam ExecParam { get; set; }

      public RestoreExecV3_args() {
      }

      /// <summary>
      /// Decodes like RestoreExec_args: I32 at id 1, VMRestoreExecParam at id 2.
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
                if (field.Type == TType.I32) {
                  ITaskID = iprot.ReadI32();
                } else { 
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              case 2:
                if (field.Type == TType.Struct) {
                  ExecParam = new RPC.VM.VMRestoreExecParam();
                  ExecParam.Read(iprot);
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

      /// <summary>
      /// Writes under the struct name "RestoreExecV3_args", with fields identical to
      /// RestoreExec_args.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("RestoreExecV3_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          field.Name = "iTaskID";
          field.Type = TType.I32;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITaskID);
          oprot.WriteFieldEnd();
          if (ExecParam != null) {
            field.Name = "execParam";
            field.Type = TType.Struct;
            field.ID = 2;
            oprot.WriteFieldBegin(field);
            ExecParam.Write(oprot);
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
    public partial class RestoreExecV3_result : TBase
    {
      /// <summary>
      /// Holds the int returned by RestoreExecV3.
      /// </summary>
      private int _success;

      public int Success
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

      public RestoreExecV3_result() {
      }

      /// <summary>
      /// Keeps only field 0 as an I32.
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
                if (field.Type == TType.I32) {
                  Success = iprot.ReadI32();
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
          TStruct struc = new TStruct("RestoreExecV3_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          // A value of 0 is still written once assigned.
          if (this.__isset.success) {
            field.Name = "Success";
            field.Type = TType.I32;
            field.ID = 0;
            oprot.WriteFieldBegin(field);
            oprot.WriteI32(Success);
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
    public partial class FastRestoreExec_args : TBase
    {
      /// <summary>
      /// Task id for FastRestoreExec, field 1.
      /// </summary>
      public int ITaskID { get; set; }
      /// <summary>
      /// Fast-restore parameters, field 2; left out when null.
      /// </summary>
      public RPC.VM.VMFastRestoreExecParam ExecParam { get; set; }

      public FastRestoreExec_args() {
      }

      /// <summary>
      /// Fills ITaskID and ExecParam from ids 1 and 2 and skips the rest.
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
                if (field.Type == TType.I32) {
                  ITaskID = iprot.ReadI32();
                } else { 
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              case 2:
                if (field.Type == TType.Struct) {
                  // A repeated field 2 replaces the earlier parameter struct.
                  ExecParam = new RPC.VM.VMFastRestoreExecParam();
                  ExecParam.Read(iprot);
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

      /// <summary>
      /// Sends the task id unconditionally and the parameters only when set.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("FastRestoreExec_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          field.Name = "iTaskID";
          field.Type = TType.I32;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITaskID);
          oprot.WriteFieldEnd();
          if (ExecParam != null) {
            field.Name = "execParam";
            field.Type = TType.Struct;
            field.ID = 2;
            oprot.WriteFieldBegin(field);
            ExecParam.Write(oprot);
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
    public partial class FastRestoreExec_result : TBase
    {
      /// <summary>
      /// Struct result, so it can be null even when the flag is set.
      /// </summary>
      private RPC.VM.VMFastRestoreReturn _success;

      public RPC.VM.VMFastRestoreReturn Success
      {
        get
        {
          return _success;
        }
        set
        {
          // Setting null here still marks the result as present, but Write drops it.
          __isset.success = true;
          this._success = value;
        }
      }

      public Isset __isset;
      [Serializable]
      public struct Isset {
        public bool success;
      }

      public FastRestoreExec_result() {
      }

      /// <summary>
      /// Decodes field 0 as a VMFastRestoreReturn; other fields are skipped.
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
                if (field.Type == TType.Struct) {
                  // The struct is created and assigned before it is filled, so the flag is already
                  // set if its own Read throws.
                  Success = new RPC.VM.VMFastRestoreReturn();
                  Success.Read(iprot);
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
          TStruct struc = new TStruct("FastRestoreExec_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          // Omitting a null result makes the client throw MissingResult instead of receiving null.
          if (this.__isset.success && Success != null) {
            field.Name = "Success";
            field.Type = TType.Struct;
            field.ID = 0;
            oprot.WriteFieldBegin(field);
            Success.Write(oprot);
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
    public partial class FastRestoreDelete_args : TBase
    {
      /// <summary>
      /// Task id for FastRestoreDelete, field 1.
      /// </summary>
      public int ITaskID { get; set; }
      /// <summary>
      /// Field 2 is a VMFastRestoreDeleteParam, though the property name matches the other calls.
      /// </summary>
      public RPC.VM.VMFastRestoreDeleteParam ExecParam { get; set; }

      public FastRestoreDelete_args() {
      }

      /// <summary>
      /// Reads the delete parameters from a Struct at id 2 and the task id from an I32 at id 1.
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
                if (field.Type == TType.I32) {
                  ITaskID = iprot.ReadI32();
                } else { 
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              case 2:
                if (field.Type == TType.Struct) {
                  ExecParam = new RPC.VM.VMFastRestoreDeleteParam();
                  ExecParam.Read(iprot);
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

      /// <summary>
      /// Field layout matches the other task calls: I32 task id, then the optional struct.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("FastRestoreDelete_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          field.Name = "iTaskID";
          field.Type = TType.I32;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITaskID);
          oprot.WriteFieldEnd();
          if (ExecParam != null) {
            field.Name = "execParam";
            field.Type = TType.Struct;
            field.ID = 2;
            oprot.WriteFieldBegin(field);
            ExecParam.Write(oprot);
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
    public partial class FastRestoreDelete_result : TBase
    {
      /// <summary>
      /// Holds the int returned by FastRestoreDelete.
      /// </summary>
      private int _success;

      public int Success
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

      public FastRestoreDelete_result() {
      }

      /// <summary>
      /// Accepts field 0 only as an I32.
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
                if (field.Type == TType.I32) {
                  Success = iprot.ReadI32();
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
          TStruct struc = new TStruct("FastRestoreDelete_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          // Writes field 0 whenever a result was assigned.
          if (this.__isset.success) {
            field.Name = "Success";
            field.Type = TType.I32;
            field.ID = 0;
            oprot.WriteFieldBegin(field);
            oprot.WriteI32(Success);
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
    public partial class RelocateVMachine_args : TBase
    {
      /// <summary>
      /// Task id for RelocateVMachine, field 1.
      /// </summary>
      public int ITaskID { get; set; }
      /// <summary>
      /// Relocation parameters, field 2; null when absent.
      /// </summary>
      public RPC.VM.VMRelocateExecParam ExecParam { get; set; }

      public RelocateVMachine_args() {
      }

      /// <summary>
      /// Decodes the relocation parameters from id 2 and the task id from id 1, skipping anything
      /// else.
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
                if (field.Type == TType.I32) {
                  ITaskID = iprot.ReadI32();
                } else { 
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              case 2:
                if (field.Type == TType.Struct) {
                  // A new VMRelocateExecParam is read for each field 2 that arrives, so the last
                  // one wins.
                  ExecParam = new RPC.VM.VMRelocateExecParam();
                  ExecParam.Read(iprot);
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

      /// <summary>
      /// Task id first, then the relocation struct if non-null, then Stop.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("RelocateVMachine_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          field.Name = "iTaskID";
          field.Type = TType.I32;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITaskID);
          oprot.WriteFieldEnd();
          if (ExecParam != null) {
            field.Name = "execParam";
            field.Type = TType.Struct;
            field.ID = 2;
            oprot.WriteFieldBegin(field);
            ExecParam.Write(oprot);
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
    public partial class RelocateVMachine_result : TBase
    {
      /// <summary>
      /// Struct result; it may be null even after assignment.
      /// </summary>
      private RPC.VM.VMRelocateReturn _success;

      public RPC.VM.VMRelocateReturn Success
      {
        get
        {
          return _success;
        }
        set
        {
          // Assignment marks presence even for null, which is why Write checks both the flag and
          // the value.
          __isset.success = true;
          this._success = value;
        }
      }

      public Isset __isset;
      [Serializable]
      public struct Isset {
        public bool success;
      }

      public RelocateVMachine_result() {
      }

      /// <summary>
      /// Keeps field 0 when it is a Struct and skips any other field.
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
                if (field.Type == TType.Struct) {
                  Success = new RPC.VM.VMRelocateReturn();
                  Success.Read(iprot);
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
          TStruct struc = new TStruct("RelocateVMachine_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          // A null result is left out, and the client's recv_RelocateVMachine then throws
          // MissingResult.
          if (this.__isset.success && Success != null) {
            field.Name = "Success";
            field.Type = TType.Struct;
            field.ID = 0;
            oprot.WriteFieldBegin(field);
            Success.Write(oprot);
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
    public partial class SetTaskStat_args : TBase
    {
      /// <summary>
      /// Field 1 of the SetTaskStat request.
      /// </summary>
      public int ITaskID { get; set; }
      /// <summary>
      /// Field 2, also an I32. Each id is checked for I32 separately, so a mistyped id 2 leaves
      /// IStat at 0.
      /// </summary>
      public int IStat { get; set; }

      public SetTaskStat_args() {
      }

      /// <summary>
      /// Both fields are ints, so only the field id tells them apart. If an id appears twice, the
      /// later value overwrites the earlier one.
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
                if (field.Type == TType.I32) {
                  ITaskID = iprot.ReadI32();
                } else { 
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              case 2:
                if (field.Type == TType.I32) {
                  IStat = iprot.ReadI32();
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

      /// <summary>
      /// Both ints are written unconditionally, so the server always receives ids 1 and 2 from this
      /// client.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskStat_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          field.Name = "iTaskID";
          field.Type = TType.I32;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITaskID);
          oprot.WriteFieldEnd();
          // The reused TField is given a new name, type and id before the second field is written.
          field.Name = "iStat";
          field.Type = TType.I32;
          field.ID = 2;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(IStat);
          oprot.WriteFieldEnd();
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
    public partial class SetTaskStat_result : TBase
    {
      /// <summary>
      /// Holds the int returned by SetTaskStat.
      /// </summary>
      private int _success;

      public int Success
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

      public SetTaskStat_result() {
      }

      /// <summary>
      /// Reads field 0 as an I32 and skips any other field, as the other int result structs do.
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
                if (field.Type == TType.I32) {
                  Success = iprot.ReadI32();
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
          TStruct struc = new TStruct("SetTaskStat_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          // Sends field 0 whenever the result was assigned, including a result of 0.
          if (this.__isset.success) {
            field.Name = "Success";
            field.Type = TType.I32;
            field.ID = 0;
            oprot.WriteFieldBegin(field);
            oprot.WriteI32(Success);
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
