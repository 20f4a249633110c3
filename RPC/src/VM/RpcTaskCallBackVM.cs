/*
 * Defines twelve one-way status updates about a task and its items (state, sizes, results,
 * actions, backup detail and backup mode), each carried as a Thrift call with an empty reply.
 * Client writes a Call message from an args struct, flushes it, and blocks until the empty result
 * or an Exception message arrives. Processor reads the message name, looks up the handler
 * registered for it, decodes the matching args struct, calls the ISync implementation and answers
 * with an empty Reply under the caller's sequence id. Each args class fixes the field IDs and wire
 * types that Read and Write must share on both sides.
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
  /// Task status callbacks, served by the agent, called by CSharpRPC.TaskCallBack.
  /// </summary>
  public partial class RpcTaskCallBackVM {
    /// <summary>
    /// None of the methods return a value. The caller learns only whether the server's handler ran
    /// without throwing.
    /// </summary>
    public interface ISync {
      void SetTaskStat(int iTaskID, RPC.CMN.emTaskStat iStat);
      void SetTaskItemStat(int iTaskID, string strUuid, RPC.CMN.emTaskStat iStat);
      void SetTaskTotalSize(int iTaskID, long llTotalSize);
      void SetTaskItemTotalSize(int iTaskID, string strUuid, long llTotalSize);
      void SetTaskCompletedSize(int iTaskID, long llCompletedSize);
      void SetTaskItemCompletedSize(int iTaskID, string strUuid, long llCompletedSize);
      void SetTaskResult(int iTaskID, RPC.CMN.emTaskResult iResult, int iError, string strErrorMsg);
      void SetTaskItemResult(int iTaskID, string strUuid, RPC.CMN.emTaskResult iResult, int iError, string strErrorMsg);
      void SetTaskAction(int iTaskID, int iActionId);
      void SetTaskItemAction(int iTaskID, int iTaskDevID, int iActionID, RPC.CMN.emStatus iStatus, int iProgress, int iError);
      void SetTaskItemBackupDetail(int iTaskID, RPC.VM.VMBackupMachineDetail vmBackupDetail);
      void SetTaskItemBackupMode(int iTaskID, string strUuid, int iNewBackupMode);
    }

    public interface Iface : ISync {
    }

    /// <summary>
    /// Each public call is a blocking send_ followed by recv_ on the protocols given at
    /// construction; the one-argument constructor uses one protocol for both directions. send_ and
    /// recv_ can also be called separately, but each send_ needs its own recv_ before the next
    /// send_, because recv_ takes whichever message arrives next.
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
      /// Written into every Call message as its sequence id; no receive method checks a reply's id
      /// against it.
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
      /// Marks the client disposed after the first call, so repeated Dispose calls do nothing. The
      /// protocols are cast to IDisposable and disposed only when disposing is true.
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
      /// Returns only after the server's reply is read. A failure in the server's handler surfaces
      /// here as a TApplicationException thrown from recv_SetTaskStat.
      /// </summary>
      public void SetTaskStat(int iTaskID, RPC.CMN.emTaskStat iStat)
      {
        send_SetTaskStat(iTaskID, iStat);
        recv_SetTaskStat();
      }

      public void send_SetTaskStat(int iTaskID, RPC.CMN.emTaskStat iStat)
      {
        // This name must equal the key the Processor registered; otherwise the server answers with
        // UnknownMethod, and recv_ throws that exception.
        oprot_.WriteMessageBegin(new TMessage("SetTaskStat", TMessageType.Call, seqid_));
        SetTaskStat_args args = new SetTaskStat_args();
        args.ITaskID = iTaskID;
        args.IStat = iStat;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        // Sends the buffered request before recv_ starts waiting for the answer.
        oprot_.Transport.Flush();
      }

      public void recv_SetTaskStat()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        // An Exception-typed message carries a TApplicationException in place of the result. Its
        // body and message end are consumed before throwing, so the input is left at a message
        // boundary.
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        // The result struct has no fields. Reading it only consumes the body, so the next reply
        // starts at the right place.
        SetTaskStat_result result = new SetTaskStat_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        return;
      }

      /// <summary>
      /// The per-item form of SetTaskStat, with the item named by strUuid. A null uuid is not
      /// written, so the server's handler receives null for it.
      /// </summary>
      public void SetTaskItemStat(int iTaskID, string strUuid, RPC.CMN.emTaskStat iStat)
      {
        send_SetTaskItemStat(iTaskID, strUuid, iStat);
        recv_SetTaskItemStat();
      }

      public void send_SetTaskItemStat(int iTaskID, string strUuid, RPC.CMN.emTaskStat iStat)
      {
        // Fields go out as 1 iTaskID, 2 strUuid and 3 iStat, matching the IDs
        // SetTaskItemStat_args.Read expects.
        oprot_.WriteMessageBegin(new TMessage("SetTaskItemStat", TMessageType.Call, seqid_));
        SetTaskItemStat_args args = new SetTaskItemStat_args();
        args.ITaskID = iTaskID;
        args.StrUuid = strUuid;
        args.IStat = iStat;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        oprot_.Transport.Flush();
      }

      public void recv_SetTaskItemStat()
      {
        // Reply handling is the same as in recv_SetTaskStat: an Exception message is rethrown, and
        // a normal reply is read and discarded.
        TMessage msg = iprot_.ReadMessageBegin();
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        SetTaskItemStat_result result = new SetTaskItemStat_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        return;
      }

      /// <summary>
      /// The size travels as a 64-bit value, so a number such as 5000000000 arrives intact where a
      /// 32-bit field would not hold it.
      /// </summary>
      public void SetTaskTotalSize(int iTaskID, long llTotalSize)
      {
        send_SetTaskTotalSize(iTaskID, llTotalSize);
        recv_SetTaskTotalSize();
      }

      public void send_SetTaskTotalSize(int iTaskID, long llTotalSize)
      {
        // Both arguments are value types, so both fields are always written, zero included.
        oprot_.WriteMessageBegin(new TMessage("SetTaskTotalSize", TMessageType.Call, seqid_));
        SetTaskTotalSize_args args = new SetTaskTotalSize_args();
        args.ITaskID = iTaskID;
        args.LlTotalSize = llTotalSize;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        oprot_.Transport.Flush();
      }

      public void recv_SetTaskTotalSize()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        SetTaskTotalSize_result result = new SetTaskTotalSize_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        return;
      }

      /// <summary>
      /// Combines the item uuid with a 64-bit total. Only the uuid can be left out, when it is
      /// null.
      /// </summary>
      public void SetTaskItemTotalSize(int iTaskID, string strUuid, long llTotalSize)
      {
        send_SetTaskItemTotalSize(iTaskID, strUuid, llTotalSize);
        recv_SetTaskItemTotalSize();
      }

      public void send_SetTaskItemTotalSize(int iTaskID, string strUuid, long llTotalSize)
      {
        oprot_.WriteMessageBegin(new TMessage("SetTaskItemTotalSize", TMessageType.Call, seqid_));
        SetTaskItemTotalSize_args args = new SetTaskItemTotalSize_args();
        args.ITaskID = iTaskID;
        args.StrUuid = strUuid;
        args.LlTotalSize = llTotalSize;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        oprot_.Transport.Flush();
      }

      public void recv_SetTaskItemTotalSize()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        SetTaskItemTotalSize_result result = new SetTaskItemTotalSize_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        return;
      }

      /// <summary>
      /// The completed size is sent as given. Nothing here compares it with an earlier total or
      /// rejects a negative value.
      /// </summary>
      public void SetTaskCompletedSize(int iTaskID, long llCompletedSize)
      {
        send_SetTaskCompletedSize(iTaskID, llCompletedSize);
        recv_SetTaskCompletedSize();
      }

      public void send_SetTaskCompletedSize(int iTaskID, long llCompletedSize)
      {
        oprot_.WriteMessageBegin(new TMessage("SetTaskCompletedSize", TMessageType.Call, seqid_));
        SetTaskCompletedSize_args args = new SetTaskCompletedSize_args();
        args.ITaskID = iTaskID;
        args.LlCompletedSize = llCompletedSize;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        oprot_.Transport.Flush();
      }

      /// <summary>
      /// An empty reply means the handler returned without throwing; no value comes back.
      /// </summary>
      public void recv_SetTaskCompletedSize()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        SetTaskCompletedSize_result result = new SetTaskCompletedSize_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        return;
      }

      /// <summary>
      /// The item form of SetTaskCompletedSize. Fields are 1 iTaskID, 2 strUuid (omitted when null)
      /// and 3 llCompletedSize.
      /// </summary>
      public void SetTaskItemCompletedSize(int iTaskID, string strUuid, long llCompletedSize)
      {
        send_SetTaskItemCompletedSize(iTaskID, strUuid, llCompletedSize);
        recv_SetTaskItemCompletedSize();
      }

      public void send_SetTaskItemCompletedSize(int iTaskID, string strUuid, long llCompletedSize)
      {
        oprot_.WriteMessageBegin(new TMessage("SetTaskItemCompletedSize", TMessageType.Call, seqid_));
        SetTaskItemCompletedSize_args args = new SetTaskItemCompletedSize_args();
        args.ITaskID = iTaskID;
        args.StrUuid = strUuid;
        args.LlCompletedSize = llCompletedSize;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        oprot_.Transport.Flush();
      }

      public void recv_SetTaskItemCompletedSize()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        SetTaskItemCompletedSize_result result = new SetTaskItemCompletedSize_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        return;
      }

      /// <summary>
      /// iResult and iError are always sent. strErrorMsg is omitted when null, and the server then
      /// receives null rather than an empty string.
      /// </summary>
      public void SetTaskResult(int iTaskID, RPC.CMN.emTaskResult iResult, int iError, string strErrorMsg)
      {
        send_SetTaskResult(iTaskID, iResult, iError, strErrorMsg);
        recv_SetTaskResult();
      }

      public void send_SetTaskResult(int iTaskID, RPC.CMN.emTaskResult iResult, int iError, string strErrorMsg)
      {
        // iResult goes on the wire as its int value, so both ends must agree on the numbering of
        // emTaskResult.
        oprot_.WriteMessageBegin(new TMessage("SetTaskResult", TMessageType.Call, seqid_));
        SetTaskResult_args args = new SetTaskResult_args();
        args.ITaskID = iTaskID;
        args.IResult = iResult;
        args.IError = iError;
        args.StrErrorMsg = strErrorMsg;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        oprot_.Transport.Flush();
      }

      public void recv_SetTaskResult()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        SetTaskResult_result result = new SetTaskResult_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        return;
      }

      /// <summary>
      /// The item form of SetTaskResult, with five fields. The two strings, uuid and error message,
      /// are the only ones that can be left out.
      /// </summary>
      public void SetTaskItemResult(int iTaskID, string strUuid, RPC.CMN.emTaskResult iResult, int iError, string strErrorMsg)
      {
        send_SetTaskItemResult(iTaskID, strUuid, iResult, iError, strErrorMsg);
        recv_SetTaskItemResult();
      }

      public void send_SetTaskItemResult(int iTaskID, string strUuid, RPC.CMN.emTaskResult iResult, int iError, string strErrorMsg)
      {
        oprot_.WriteMessageBegin(new TMessage("SetTaskItemResult", TMessageType.Call, seqid_));
        SetTaskItemResult_args args = new SetTaskItemResult_args();
        args.ITaskID = iTaskID;
        args.StrUuid = strUuid;
        args.IResult = iResult;
        args.IError = iError;
        args.StrErrorMsg = strErrorMsg;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        oprot_.Transport.Flush();
      }

      /// <summary>
      /// Once the message end is read, the input is ready for the next reply; the empty result
      /// carries nothing to return.
      /// </summary>
      public void recv_SetTaskItemResult()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        SetTaskItemResult_result result = new SetTaskItemResult_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        return;
      }

      /// <summary>
      /// Sends only two integers, so both fields are always present on the wire.
      /// </summary>
      public void SetTaskAction(int iTaskID, int iActionId)
      {
        send_SetTaskAction(iTaskID, iActionId);
        recv_SetTaskAction();
      }

      public void send_SetTaskAction(int iTaskID, int iActionId)
      {
        oprot_.WriteMessageBegin(new TMessage("SetTaskAction", TMessageType.Call, seqid_));
        SetTaskAction_args args = new SetTaskAction_args();
        args.ITaskID = iTaskID;
        args.IActionId = iActionId;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        oprot_.Transport.Flush();
      }

      public void recv_SetTaskAction()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        SetTaskAction_result result = new SetTaskAction_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        return;
      }

      /// <summary>
      /// Unlike the other item calls, this one names the item by the integer iTaskDevID instead of
      /// a uuid string. All six arguments are 32-bit values and are always sent.
      /// </summary>
      public void SetTaskItemAction(int iTaskID, int iTaskDevID, int iActionID, RPC.CMN.emStatus iStatus, int iProgress, int iError)
      {
        send_SetTaskItemAction(iTaskID, iTaskDevID, iActionID, iStatus, iProgress, iError);
        recv_SetTaskItemAction();
      }

      public void send_SetTaskItemAction(int iTaskID, int iTaskDevID, int iActionID, RPC.CMN.emStatus iStatus, int iProgress, int iError)
      {
        // iStatus is converted to its int value on the wire, and the server casts it back to
        // emStatus.
        oprot_.WriteMessageBegin(new TMessage("SetTaskItemAction", TMessageType.Call, seqid_));
        SetTaskItemAction_args args = new SetTaskItemAction_args();
        args.ITaskID = iTaskID;
        args.ITaskDevID = iTaskDevID;
        args.IActionID = iActionID;
        args.IStatus = iStatus;
        args.IProgress = iProgress;
        args.IError = iError;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        oprot_.Transport.Flush();
      }

      /// <summary>
      /// An Exception reply here means the server's handler threw, or that the server did not
      /// recognise the method name.
      /// </summary>
      public void recv_SetTaskItemAction()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        SetTaskItemAction_result result = new SetTaskItemAction_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        return;
      }

      /// <summary>
      /// Sends a whole VMBackupMachineDetail as a nested struct. A null detail is omitted, and the
      /// server's handler then receives null.
      /// </summary>
      public void SetTaskItemBackupDetail(int iTaskID, RPC.VM.VMBackupMachineDetail vmBackupDetail)
      {
        send_SetTaskItemBackupDetail(iTaskID, vmBackupDetail);
        recv_SetTaskItemBackupDetail();
      }

      /// <summary>
      /// args.Write calls the detail's own Write between the field markers, so the detail's field
      /// layout is nested inside field 2.
      /// </summary>
      public void send_SetTaskItemBackupDetail(int iTaskID, RPC.VM.VMBackupMachineDetail vmBackupDetail)
      {
        oprot_.WriteMessageBegin(new TMessage("SetTaskItemBackupDetail", TMessageType.Call, seqid_));
        SetTaskItemBackupDetail_args args = new SetTaskItemBackupDetail_args();
        args.ITaskID = iTaskID;
        args.VmBackupDetail = vmBackupDetail;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        oprot_.Transport.Flush();
      }

      public void recv_SetTaskItemBackupDetail()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        SetTaskItemBackupDetail_result result = new SetTaskItemBackupDetail_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        return;
      }

      /// <summary>
      /// iNewBackupMode is a plain int, not an enum, so any value passes through unchanged.
      /// </summary>
      public void SetTaskItemBackupMode(int iTaskID, string strUuid, int iNewBackupMode)
      {
        send_SetTaskItemBackupMode(iTaskID, strUuid, iNewBackupMode);
        recv_SetTaskItemBackupMode();
      }

      public void send_SetTaskItemBackupMode(int iTaskID, string strUuid, int iNewBackupMode)
      {
        oprot_.WriteMessageBegin(new TMessage("SetTaskItemBackupMode", TMessageType.Call, seqid_));
        SetTaskItemBackupMode_args args = new SetTaskItemBackupMode_args();
        args.ITaskID = iTaskID;
        args.StrUuid = strUuid;
        args.INewBackupMode = iNewBackupMode;
        args.Write(oprot_);
        oprot_.WriteMessageEnd();
        oprot_.Transport.Flush();
      }

      /// <summary>
      /// Same reply handling as every other call here: an Exception message is thrown, and an empty
      /// result is read and dropped.
      /// </summary>
      public void recv_SetTaskItemBackupMode()
      {
        TMessage msg = iprot_.ReadMessageBegin();
        if (msg.Type == TMessageType.Exception) {
          TApplicationException x = TApplicationException.Read(iprot_);
          iprot_.ReadMessageEnd();
          throw x;
        }
        SetTaskItemBackupMode_result result = new SetTaskItemBackupMode_result();
        result.Read(iprot_);
        iprot_.ReadMessageEnd();
        return;
      }

    }

    /// <summary>
    /// Serves the twelve callbacks by looking up message names in processMap_ and running the
    /// matching _Process method against iface_.
    /// </summary>
    public class Processor : TProcessor {
      /// <summary>
      /// Registers each of the twelve handlers under the name Client writes in its Call messages. A
      /// call left out of this map is answered with UnknownMethod.
      /// </summary>
      public Processor(ISync iface)
      {
        iface_ = iface;
        processMap_["SetTaskStat"] = SetTaskStat_Process;
        processMap_["SetTaskItemStat"] = SetTaskItemStat_Process;
        processMap_["SetTaskTotalSize"] = SetTaskTotalSize_Process;
        processMap_["SetTaskItemTotalSize"] = SetTaskItemTotalSize_Process;
        processMap_["SetTaskCompletedSize"] = SetTaskCompletedSize_Process;
        processMap_["SetTaskItemCompletedSize"] = SetTaskItemCompletedSize_Process;
        processMap_["SetTaskResult"] = SetTaskResult_Process;
        processMap_["SetTaskItemResult"] = SetTaskItemResult_Process;
        processMap_["SetTaskAction"] = SetTaskAction_Process;
        processMap_["SetTaskItemAction"] = SetTaskItemAction_Process;
        processMap_["SetTaskItemBackupDetail"] = SetTaskItemBackupDetail_Process;
        processMap_["SetTaskItemBackupMode"] = SetTaskItemBackupMode_Process;
      }

      protected delegate void ProcessFunction(int seqid, TProtocol iprot, TProtocol oprot);
      private ISync iface_;
      /// <summary>
      /// Protected, so a derived processor could add or replace entries after the base constructor
      /// runs.
      /// </summary>
      protected Dictionary<string, ProcessFunction> processMap_ = new Dictionary<string, ProcessFunction>();

      /// <summary>
      /// Handles one message per call. It returns false only when an IOException escapes, and true
      /// otherwise, including after answering an unknown name. Other exceptions, such as a rethrown
      /// transport failure, propagate to the caller.
      /// </summary>
      public bool Process(TProtocol iprot, TProtocol oprot)
      {
        try
        {
          TMessage msg = iprot.ReadMessageBegin();
          ProcessFunction fn;
          processMap_.TryGetValue(msg.Name, out fn);
          if (fn == null) {
            // The argument struct of an unknown call is skipped unread so the input is left at the
            // next message before the error reply goes out.
            TProtocolUtil.Skip(iprot, TType.Struct);
            iprot.ReadMessageEnd();
            TApplicationException x = new TApplicationException (TApplicationException.ExceptionType.UnknownMethod, "Invalid method name: '"+msg.Name+"'");
            oprot.WriteMessageBegin(new TMessage(msg.Name, TMessageType.Exception, msg.SeqID));
            x.Write(oprot);
            oprot.WriteMessageEnd();
            oprot.Transport.Flush();
            return true;
          }
          // The handler reads its own arguments and writes its own reply, so nothing is left to do
          // here once it returns.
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
      /// stays aligned even if the handler throws. The reply goes out under the caller's seqid.
      /// </summary>
      public void SetTaskStat_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        SetTaskStat_args args = new SetTaskStat_args();
        args.Read(iprot);
        iprot.ReadMessageEnd();
        // The result is empty; on success it is written as the entire reply body.
        SetTaskStat_result result = new SetTaskStat_result();
        try
        {
          iface_.SetTaskStat(args.ITaskID, args.IStat);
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
          TApplicationException x = new TApplicationException(TApplicationException.ExceptionType.InternalError," Internal error.");
          oprot.WriteMessageBegin(new TMessage("SetTaskStat", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        // Runs after either branch, closing whichever message was started and flushing it to the
        // client.
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

      /// <summary>
      /// Passes the decoded uuid through unchanged, so the handler gets null when the client left
      /// the field out.
      /// </summary>
      public void SetTaskItemStat_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        SetTaskItemStat_args args = new SetTaskItemStat_args();
        args.Read(iprot);
        iprot.ReadMessageEnd();
        SetTaskItemStat_result result = new SetTaskItemStat_result();
        try
        {
          iface_.SetTaskItemStat(args.ITaskID, args.StrUuid, args.IStat);
          oprot.WriteMessageBegin(new TMessage("SetTaskItemStat", TMessageType.Reply, seqid)); 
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
          oprot.WriteMessageBegin(new TMessage("SetTaskItemStat", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

      /// <summary>
      /// Passes the 64-bit total straight to the handler; no range check is made here.
      /// </summary>
      public void SetTaskTotalSize_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        SetTaskTotalSize_args args = new SetTaskTotalSize_args();
        args.Read(iprot);
        iprot.ReadMessageEnd();
        SetTaskTotalSize_result result = new SetTaskTotalSize_result();
        try
        {
          iface_.SetTaskTotalSize(args.ITaskID, args.LlTotalSize);
          oprot.WriteMessageBegin(new TMessage("SetTaskTotalSize", TMessageType.Reply, seqid)); 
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
          oprot.WriteMessageBegin(new TMessage("SetTaskTotalSize", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

      /// <summary>
      /// The same flow as SetTaskTotalSize_Process, plus the item uuid, which may be null.
      /// </summary>
      public void SetTaskItemTotalSize_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        SetTaskItemTotalSize_args args = new SetTaskItemTotalSize_args();
        args.Read(iprot);
        iprot.ReadMessageEnd();
        SetTaskItemTotalSize_result result = new SetTaskItemTotalSize_result();
        try
        {
          iface_.SetTaskItemTotalSize(args.ITaskID, args.StrUuid, args.LlTotalSize);
          oprot.WriteMessageBegin(new TMessage("SetTaskItemTotalSize", TMessageType.Reply, seqid)); 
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
          oprot.WriteMessageBegin(new TMessage("SetTaskItemTotalSize", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

      /// <summary>
      /// A handler failure here still closes the message with an Exception reply, so the waiting
      /// client is released either way.
      /// </summary>
      public void SetTaskCompletedSize_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        SetTaskCompletedSize_args args = new SetTaskCompletedSize_args();
        args.Read(iprot);
        iprot.ReadMessageEnd();
        SetTaskCompletedSize_result result = new SetTaskCompletedSize_result();
        try
        {
          iface_.SetTaskCompletedSize(args.ITaskID, args.LlCompletedSize);
          oprot.WriteMessageBegin(new TMessage("SetTaskCompletedSize", TMessageType.Reply, seqid)); 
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
          oprot.WriteMessageBegin(new TMessage("SetTaskCompletedSize", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

      /// <summary>
      /// The item uuid and the completed size reach the handler exactly as they were decoded,
      /// defaults included when fields were missing.
      /// </summary>
      public void SetTaskItemCompletedSize_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        SetTaskItemCompletedSize_args args = new SetTaskItemCompletedSize_args();
        args.Read(iprot);
        iprot.ReadMessageEnd();
        SetTaskItemCompletedSize_result result = new SetTaskItemCompletedSize_result();
        try
        {
          iface_.SetTaskItemCompletedSize(args.ITaskID, args.StrUuid, args.LlCompletedSize);
          oprot.WriteMessageBegin(new TMessage("SetTaskItemCompletedSize", TMessageType.Reply, seqid)); 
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
          oprot.WriteMessageBegin(new TMessage("SetTaskItemCompletedSize", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

      /// <summary>
      /// A missing strErrorMsg arrives as null. A missing iResult or iError arrives as the default
      /// 0, because args fields start at their defaults.
      /// </summary>
      public void SetTaskResult_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        SetTaskResult_args args = new SetTaskResult_args();
        args.Read(iprot);
        iprot.ReadMessageEnd();
        SetTaskResult_result result = new SetTaskResult_result();
        try
        {
          iface_.SetTaskResult(args.ITaskID, args.IResult, args.IError, args.StrErrorMsg);
          oprot.WriteMessageBegin(new TMessage("SetTaskResult", TMessageType.Reply, seqid)); 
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
          oprot.WriteMessageBegin(new TMessage("SetTaskResult", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

      /// <summary>
      /// The handler receives all five decoded values; only the two strings can be null.
      /// </summary>
      public void SetTaskItemResult_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        SetTaskItemResult_args args = new SetTaskItemResult_args();
        args.Read(iprot);
        iprot.ReadMessageEnd();
        SetTaskItemResult_result result = new SetTaskItemResult_result();
        try
        {
          iface_.SetTaskItemResult(args.ITaskID, args.StrUuid, args.IResult, args.IError, args.StrErrorMsg);
          oprot.WriteMessageBegin(new TMessage("SetTaskItemResult", TMessageType.Reply, seqid)); 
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
          oprot.WriteMessageBegin(new TMessage("SetTaskItemResult", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

      /// <summary>
      /// Two integers in, an empty Reply out. A missing field is passed to the handler as 0.
      /// </summary>
      public void SetTaskAction_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        SetTaskAction_args args = new SetTaskAction_args();
        args.Read(iprot);
        iprot.ReadMessageEnd();
        SetTaskAction_result result = new SetTaskAction_result();
        try
        {
          iface_.SetTaskAction(args.ITaskID, args.IActionId);
          oprot.WriteMessageBegin(new TMessage("SetTaskAction", TMessageType.Reply, seqid)); 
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
          oprot.WriteMessageBegin(new TMessage("SetTaskAction", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

      /// <summary>
      /// Forwards all six values in wire order to the handler. A failure is answered with an
      /// InternalError message named SetTaskItemAction.
      /// </summary>
      public void SetTaskItemAction_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        SetTaskItemAction_args args = new SetTaskItemAction_args();
        args.Read(iprot);
        iprot.ReadMessageEnd();
        SetTaskItemAction_result result = new SetTaskItemAction_result();
        try
        {
          iface_.SetTaskItemAction(args.ITaskID, args.ITaskDevID, args.IActionID, args.IStatus, args.IProgress, args.IError);
          oprot.WriteMessageBegin(new TMessage("SetTaskItemAction", TMessageType.Reply, seqid)); 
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
          oprot.WriteMessageBegin(new TMessage("SetTaskItemAction", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

      /// <summary>
      /// The detail is a freshly decoded object, or null when field 2 was absent or had the wrong
      /// wire type.
      /// </summary>
      public void SetTaskItemBackupDetail_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        SetTaskItemBackupDetail_args args = new SetTaskItemBackupDetail_args();
        args.Read(iprot);
        iprot.ReadMessageEnd();
        SetTaskItemBackupDetail_result result = new SetTaskItemBackupDetail_result();
        try
        {
          iface_.SetTaskItemBackupDetail(args.ITaskID, args.VmBackupDetail);
          oprot.WriteMessageBegin(new TMessage("SetTaskItemBackupDetail", TMessageType.Reply, seqid)); 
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
          oprot.WriteMessageBegin(new TMessage("SetTaskItemBackupDetail", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

      /// <summary>
      /// Handles the last registered call. The flow is the same as the others: read, end the input
      /// message, call, then reply or report InternalError.
      /// </summary>
      public void SetTaskItemBackupMode_Process(int seqid, TProtocol iprot, TProtocol oprot)
      {
        SetTaskItemBackupMode_args args = new SetTaskItemBackupMode_args();
        args.Read(iprot);
        iprot.ReadMessageEnd();
        SetTaskItemBackupMode_result result = new SetTaskItemBackupMode_result();
        try
        {
          iface_.SetTaskItemBackupMode(args.ITaskID, args.StrUuid, args.INewBackupMode);
          oprot.WriteMessageBegin(new TMessage("SetTaskItemBackupMode", TMessageType.Reply, seqid)); 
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
          oprot.WriteMessageBegin(new TMessage("SetTaskItemBackupMode", TMessageType.Exception, seqid));
          x.Write(oprot);
        }
        oprot.WriteMessageEnd();
        oprot.Transport.Flush();
      }

    }

    [Serializable]
    public partial class SetTaskStat_args : TBase
    {
      /// <summary>
      /// Field 1 on the wire. It is a value type, so Write always sends it.
      /// </summary>
      public int ITaskID { get; set; }
      /// <summary>
      /// Field 2, carried as a 32-bit integer.
      /// </summary>
      public RPC.CMN.emTaskStat IStat { get; set; }

      public SetTaskStat_args() {
      }

      /// <summary>
      /// Fields may arrive in any order and are matched by ID and wire type. Anything unexpected is
      /// skipped, and properties whose field never arrives keep their defaults.
      /// </summary>
      public void Read (TProtocol iprot)
      {
        // Paired with the decrement in the finally block, so the nesting count stays balanced even
        // when decoding throws.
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
                  // The cast does not check that the integer names a defined member; a value such
                  // as 99 comes through as (emTaskStat)99.
                  IStat = (RPC.CMN.emTaskStat)iprot.ReadI32();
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
      /// Writes both fields unconditionally, then the stop marker that ends the struct for Read's
      /// loop.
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
          field.Name = "iStat";
          field.Type = TType.I32;
          field.ID = 2;
          oprot.WriteFieldBegin(field);
          // The enum is sent as its underlying int value.
          oprot.WriteI32((int)IStat);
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

      public SetTaskStat_result() {
      }

      /// <summary>
      /// The result has no fields of its own. Any field the server sends is skipped, so an empty
      /// struct and an unexpected one both read cleanly.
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
      /// Writes only the struct framing and the stop marker; a successful reply carries no data.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskStat_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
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
    public partial class SetTaskItemStat_args : TBase
    {
      /// <summary>
      /// Field 1, always written.
      /// </summary>
      public int ITaskID { get; set; }
      /// <summary>
      /// Field 2 on the wire, omitted by Write when null.
      /// </summary>
      public string StrUuid { get; set; }
      /// <summary>
      /// Field 3, carried as an int and cast back to emTaskStat on read.
      /// </summary>
      public RPC.CMN.emTaskStat IStat { get; set; }

      public SetTaskItemStat_args() {
      }

      /// <summary>
      /// A uuid sent with a non-string wire type is skipped and leaves StrUuid null.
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
                if (field.Type == TType.String) {
                  StrUuid = iprot.ReadString();
                } else { 
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              case 3:
                if (field.Type == TType.I32) {
                  IStat = (RPC.CMN.emTaskStat)iprot.ReadI32();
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
      /// The uuid is the only field that can be left out. The integer fields are always written,
      /// zero included.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskItemStat_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          field.Name = "iTaskID";
          field.Type = TType.I32;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITaskID);
          oprot.WriteFieldEnd();
          if (StrUuid != null) {
            field.Name = "strUuid";
            field.Type = TType.String;
            field.ID = 2;
            oprot.WriteFieldBegin(field);
            oprot.WriteString(StrUuid);
            oprot.WriteFieldEnd();
          }
          field.Name = "iStat";
          field.Type = TType.I32;
          field.ID = 3;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32((int)IStat);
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
    public partial class SetTaskItemStat_result : TBase
    {

      public SetTaskItemStat_result() {
      }

      /// <summary>
      /// Consumes the empty reply body; every incoming field is skipped.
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
      /// An empty struct: framing and the stop marker only.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskItemStat_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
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
    public partial class SetTaskTotalSize_args : TBase
    {
      /// <summary>
      /// Field 1, always written.
      /// </summary>
      public int ITaskID { get; set; }
      /// <summary>
      /// Field 2, a 64-bit integer, so totals beyond the int range are kept.
      /// </summary>
      public long LlTotalSize { get; set; }

      public SetTaskTotalSize_args() {
      }

      /// <summary>
      /// Only an I64-typed field 2 fills LlTotalSize. A 32-bit value sent under that ID is skipped,
      /// which leaves 0.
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
                if (field.Type == TType.I64) {
                  LlTotalSize = iprot.ReadI64();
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
      /// Both fields are value types and are always written.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskTotalSize_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          field.Name = "iTaskID";
          field.Type = TType.I32;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITaskID);
          oprot.WriteFieldEnd();
          field.Name = "llTotalSize";
          field.Type = TType.I64;
          field.ID = 2;
          oprot.WriteFieldBegin(field);
          oprot.WriteI64(LlTotalSize);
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
    public partial class SetTaskTotalSize_result : TBase
    {

      public SetTaskTotalSize_result() {
      }

      /// <summary>
      /// Reads past whatever the reply holds; no field is kept.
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
      /// Writes an empty struct.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskTotalSize_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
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
    public partial class SetTaskItemTotalSize_args : TBase
    {
      /// <summary>
      /// Field 1, always written.
      /// </summary>
      public int ITaskID { get; set; }
      /// <summary>
      /// Field 2 on the wire, omitted when null.
      /// </summary>
      public string StrUuid { get; set; }
      /// <summary>
      /// Field 3, a 64-bit integer.
      /// </summary>
      public long LlTotalSize { get; set; }

      public SetTaskItemTotalSize_args() {
      }

      /// <summary>
      /// The ID decides the property and the wire type must match: 1 is I32, 2 is String, 3 is I64.
      /// Anything else is skipped.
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
                if (field.Type == TType.String) {
                  StrUuid = iprot.ReadString();
                } else { 
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              case 3:
                if (field.Type == TType.I64) {
                  LlTotalSize = iprot.ReadI64();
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
      /// The order of writes follows the field IDs, though Read does not depend on that order.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskItemTotalSize_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          field.Name = "iTaskID";
          field.Type = TType.I32;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITaskID);
          oprot.WriteFieldEnd();
          if (StrUuid != null) {
            field.Name = "strUuid";
            field.Type = TType.String;
            field.ID = 2;
            oprot.WriteFieldBegin(field);
            oprot.WriteString(StrUuid);
            oprot.WriteFieldEnd();
          }
          field.Name = "llTotalSize";
          field.Type = TType.I64;
          field.ID = 3;
          oprot.WriteFieldBegin(field);
          oprot.WriteI64(LlTotalSize);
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
    public partial class SetTaskItemTotalSize_result : TBase
    {

      public SetTaskItemTotalSize_result() {
      }

      /// <summary>
      /// Skips every field of the reply body.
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
      /// Writes an empty struct.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskItemTotalSize_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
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
    public partial class SetTaskCompletedSize_args : TBase
    {
      /// <summary>
      /// Field 1, always written.
      /// </summary>
      public int ITaskID { get; set; }
      /// <summary>
      /// Field 2, a 64-bit integer.
      /// </summary>
      public long LlCompletedSize { get; set; }

      public SetTaskCompletedSize_args() {
      }

      /// <summary>
      /// A field 2 with any type other than I64 is skipped, so LlCompletedSize stays at its current
      /// value.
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
                if (field.Type == TType.I64) {
                  LlCompletedSize = iprot.ReadI64();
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
      /// Both fields are written even when zero, so the reader cannot tell a zero from an unset
      /// value.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskCompletedSize_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          field.Name = "iTaskID";
          field.Type = TType.I32;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITaskID);
          oprot.WriteFieldEnd();
          field.Name = "llCompletedSize";
          field.Type = TType.I64;
          field.ID = 2;
          oprot.WriteFieldBegin(field);
          oprot.WriteI64(LlCompletedSize);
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
    public partial class SetTaskCompletedSize_result : TBase
    {

      public SetTaskCompletedSize_result() {
      }

      /// <summary>
      /// Skips every field of the reply body.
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
      /// Writes an empty struct.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskCompletedSize_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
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
    public partial class SetTaskItemCompletedSize_args : TBase
    {
      /// <summary>
      /// Field 1, always written.
      /// </summary>
      public int ITaskID { get; set; }
      /// <summary>
      /// Field 2 on the wire, omitted when null.
      /// </summary>
      public string StrUuid { get; set; }
      /// <summary>
      /// Field 3, a 64-bit integer.
      /// </summary>
      public long LlCompletedSize { get; set; }

      public SetTaskItemCompletedSize_args() {
      }

      /// <summary>
      /// The same matching rules as SetTaskItemTotalSize_args.Read, with LlCompletedSize as field
      /// 3.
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
                if (field.Type == TType.String) {
                  StrUuid = iprot.ReadString();
                } else { 
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              case 3:
                if (field.Type == TType.I64) {
                  LlCompletedSize = iprot.ReadI64();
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
      /// Only StrUuid can be left out; the two numeric fields are always sent.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskItemCompletedSize_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          field.Name = "iTaskID";
          field.Type = TType.I32;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITaskID);
          oprot.WriteFieldEnd();
          if (StrUuid != null) {
            field.Name = "strUuid";
            field.Type = TType.String;
            field.ID = 2;
            oprot.WriteFieldBegin(field);
            oprot.WriteString(StrUuid);
            oprot.WriteFieldEnd();
          }
          field.Name = "llCompletedSize";
          field.Type = TType.I64;
          field.ID = 3;
          oprot.WriteFieldBegin(field);
          oprot.WriteI64(LlCompletedSize);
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
    public partial class SetTaskItemCompletedSize_result : TBase
    {

      public SetTaskItemCompletedSize_result() {
      }

      /// <summary>
      /// Skips every field of the reply body.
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
      /// Writes an empty struct.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskItemCompletedSize_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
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
    public partial class SetTaskResult_args : TBase
    {
      /// <summary>
      /// Field 1, always written.
      /// </summary>
      public int ITaskID { get; set; }
      /// <summary>
      /// Field 2, sent as the enum's int value.
      /// </summary>
      public RPC.CMN.emTaskResult IResult { get; set; }
      /// <summary>
      /// Field 3, a plain int error code.
      /// </summary>
      public int IError { get; set; }
      /// <summary>
      /// Field 4 on the wire, omitted when null.
      /// </summary>
      public string StrErrorMsg { get; set; }

      public SetTaskResult_args() {
      }

      /// <summary>
      /// Fields 2 and 3 are both I32 on the wire; the ID alone decides which one becomes IResult
      /// and which becomes IError.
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
                  // Casting does not validate the value against emTaskResult's members.
                  IResult = (RPC.CMN.emTaskResult)iprot.ReadI32();
                } else { 
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              case 3:
                if (field.Type == TType.I32) {
                  IError = iprot.ReadI32();
                } else { 
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              case 4:
                if (field.Type == TType.String) {
                  StrErrorMsg = iprot.ReadString();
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
      /// Three integer fields are always written; only the message string can be left out.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskResult_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          field.Name = "iTaskID";
          field.Type = TType.I32;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITaskID);
          oprot.WriteFieldEnd();
          field.Name = "iResult";
          field.Type = TType.I32;
          field.ID = 2;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32((int)IResult);
          oprot.WriteFieldEnd();
          field.Name = "iError";
          field.Type = TType.I32;
          field.ID = 3;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(IError);
          oprot.WriteFieldEnd();
          if (StrErrorMsg != null) {
            field.Name = "strErrorMsg";
            field.Type = TType.String;
            field.ID = 4;
            oprot.WriteFieldBegin(field);
            oprot.WriteString(StrErrorMsg);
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
    public partial class SetTaskResult_result : TBase
    {

      public SetTaskResult_result() {
      }

      /// <summary>
      /// Skips every field of the reply body.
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
      /// Writes an empty struct.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskResult_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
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
    public partial class SetTaskItemResult_args : TBase
    {
      /// <summary>
      /// Field 1, always written.
      /// </summary>
      public int ITaskID { get; set; }
      /// <summary>
      /// Field 2 on the wire, omitted when null.
      /// </summary>
      public string StrUuid { get; set; }
      /// <summary>
      /// Field 3, sent as an int.
      /// </summary>
      public RPC.CMN.emTaskResult IResult { get; set; }
      /// <summary>
      /// Field 4, always written.
      /// </summary>
      public int IError { get; set; }
      /// <summary>
      /// Field 5 on the wire, omitted when null.
      /// </summary>
      public string StrErrorMsg { get; set; }

      public SetTaskItemResult_args() {
      }

      /// <summary>
      /// The IDs are shifted by one from SetTaskResult_args because the uuid takes field 2, so the
      /// two layouts cannot be swapped.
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
                if (field.Type == TType.String) {
                  StrUuid = iprot.ReadString();
                } else { 
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              case 3:
                if (field.Type == TType.I32) {
                  IResult = (RPC.CMN.emTaskResult)iprot.ReadI32();
                } else { 
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              case 4:
                if (field.Type == TType.I32) {
                  IError = iprot.ReadI32();
                } else { 
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              case 5:
                if (field.Type == TType.String) {
                  StrErrorMsg = iprot.ReadString();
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
      /// Writes five fields in ID order, skipping either string when it is null.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskItemResult_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          field.Name = "iTaskID";
          field.Type = TType.I32;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITaskID);
          oprot.WriteFieldEnd();
          if (StrUuid != null) {
            field.Name = "strUuid";
            field.Type = TType.String;
            field.ID = 2;
            oprot.WriteFieldBegin(field);
            oprot.WriteString(StrUuid);
            oprot.WriteFieldEnd();
          }
          field.Name = "iResult";
          field.Type = TType.I32;
          field.ID = 3;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32((int)IResult);
          oprot.WriteFieldEnd();
          field.Name = "iError";
          field.Type = TType.I32;
          field.ID = 4;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(IError);
          oprot.WriteFieldEnd();
          if (StrErrorMsg != null) {
            field.Name = "strErrorMsg";
            field.Type = TType.String;
            field.ID = 5;
            oprot.WriteFieldBegin(field);
            oprot.WriteString(StrErrorMsg);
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
    public partial class SetTaskItemResult_result : TBase
    {

      public SetTaskItemResult_result() {
      }

      /// <summary>
      /// Skips every field of the reply body.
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
      /// Writes an empty struct.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskItemResult_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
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
    public partial class SetTaskAction_args : TBase
    {
      /// <summary>
      /// Field 1, always written.
      /// </summary>
      public int ITaskID { get; set; }
      /// <summary>
      /// Field 2, always written.
      /// </summary>
      public int IActionId { get; set; }

      public SetTaskAction_args() {
      }

      /// <summary>
      /// Both fields are I32 on the wire; anything else, or an unknown ID, is skipped.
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
                  IActionId = iprot.ReadI32();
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
      /// Writes both integers unconditionally.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskAction_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          field.Name = "iTaskID";
          field.Type = TType.I32;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITaskID);
          oprot.WriteFieldEnd();
          field.Name = "iActionId";
          field.Type = TType.I32;
          field.ID = 2;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(IActionId);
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
    public partial class SetTaskAction_result : TBase
    {

      public SetTaskAction_result() {
      }

      /// <summary>
      /// Skips every field of the reply body.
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
      /// Writes an empty struct.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskAction_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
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
    public partial class SetTaskItemAction_args : TBase
    {
      /// <summary>
      /// Fields 1 to 6 on the wire follow the declaration order below, and every one is written
      /// unconditionally.
      /// </summary>
      public int ITaskID { get; set; }
      public int ITaskDevID { get; set; }
      public int IActionID { get; set; }
      /// <summary>
      /// Field 4, sent as the enum's int value.
      /// </summary>
      public RPC.CMN.emStatus IStatus { get; set; }
      public int IProgress { get; set; }
      public int IError { get; set; }

      public SetTaskItemAction_args() {
      }

      /// <summary>
      /// Six I32 fields matched by ID. A value with any other wire type is skipped and leaves that
      /// property at its default.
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
                  ITaskDevID = iprot.ReadI32();
                } else { 
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              case 3:
                if (field.Type == TType.I32) {
                  IActionID = iprot.ReadI32();
                } else { 
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              case 4:
                if (field.Type == TType.I32) {
                  // The cast accepts any int, including values that are not members of emStatus.
                  IStatus = (RPC.CMN.emStatus)iprot.ReadI32();
                } else { 
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              case 5:
                if (field.Type == TType.I32) {
                  IProgress = iprot.ReadI32();
                } else { 
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              case 6:
                if (field.Type == TType.I32) {
                  IError = iprot.ReadI32();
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
      /// No field here can be null, so the struct always carries all six values.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskItemAction_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          field.Name = "iTaskID";
          field.Type = TType.I32;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITaskID);
          oprot.WriteFieldEnd();
          field.Name = "iTaskDevID";
          field.Type = TType.I32;
          field.ID = 2;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITaskDevID);
          oprot.WriteFieldEnd();
          field.Name = "iActionID";
          field.Type = TType.I32;
          field.ID = 3;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(IActionID);
          oprot.WriteFieldEnd();
          field.Name = "iStatus";
          field.Type = TType.I32;
          field.ID = 4;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32((int)IStatus);
          oprot.WriteFieldEnd();
          field.Name = "iProgress";
          field.Type = TType.I32;
          field.ID = 5;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(IProgress);
          oprot.WriteFieldEnd();
          field.Name = "iError";
          field.Type = TType.I32;
          field.ID = 6;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(IError);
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
    public partial class SetTaskItemAction_result : TBase
    {

      public SetTaskItemAction_result() {
      }

      /// <summary>
      /// Skips every field of the reply body.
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
      /// Writes an empty struct.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskItemAction_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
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
    public partial class SetTaskItemBackupDetail_args : TBase
    {
      /// <summary>
      /// Field 1, always written.
      /// </summary>
      public int ITaskID { get; set; }
      /// <summary>
      /// Field 2 on the wire, a nested struct omitted when null.
      /// </summary>
      public RPC.VM.VMBackupMachineDetail VmBackupDetail { get; set; }

      public SetTaskItemBackupDetail_args() {
      }

      /// <summary>
      /// A Struct-typed field 2 is decoded into a new VMBackupMachineDetail through its own Read,
      /// which nests one level deeper in the protocol's recursion count.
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
                  // A new instance is created for each read, so no data from an earlier object
                  // carries over.
                  VmBackupDetail = new RPC.VM.VMBackupMachineDetail();
                  VmBackupDetail.Read(iprot);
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
      /// The nested detail is written only when present. A reader that finds no field 2 keeps
      /// VmBackupDetail null.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskItemBackupDetail_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          field.Name = "iTaskID";
          field.Type = TType.I32;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITaskID);
          oprot.WriteFieldEnd();
          if (VmBackupDetail != null) {
            field.Name = "vmBackupDetail";
            field.Type = TType.Struct;
            field.ID = 2;
            oprot.WriteFieldBegin(field);
            VmBackupDetail.Write(oprot);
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
    public partial class SetTaskItemBackupDetail_result : TBase
    {

      public SetTaskItemBackupDetail_result() {
      }

      /// <summary>
      /// Skips every field of the reply body.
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
      /// Writes an empty struct.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskItemBackupDetail_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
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
    public partial class SetTaskItemBackupMode_args : TBase
    {
      /// <summary>
      /// Field 1, always written.
      /// </summary>
      public int ITaskID { get; set; }
      /// <summary>
      /// Field 2 on the wire, omitted when null.
      /// </summary>
      public string StrUuid { get; set; }
      /// <summary>
      /// Field 3, a plain int that passes through without interpretation.
      /// </summary>
      public int INewBackupMode { get; set; }

      public SetTaskItemBackupMode_args() {
      }

      /// <summary>
      /// The same layout rules as the other item calls: 1 is I32, 2 is String, 3 is I32, and
      /// everything else is skipped.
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
                if (field.Type == TType.String) {
                  StrUuid = iprot.ReadString();
                } else { 
                  TProtocolUtil.Skip(iprot, field.Type);
                }
                break;
              case 3:
                if (field.Type == TType.I32) {
                  INewBackupMode = iprot.ReadI32();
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
      /// Writes the task id, the uuid when present, and the new mode, then the stop marker.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskItemBackupMode_args");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
          field.Name = "iTaskID";
          field.Type = TType.I32;
          field.ID = 1;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(ITaskID);
          oprot.WriteFieldEnd();
          if (StrUuid != null) {
            field.Name = "strUuid";
            field.Type = TType.String;
            field.ID = 2;
            oprot.WriteFieldBegin(field);
            oprot.WriteString(StrUuid);
            oprot.WriteFieldEnd();
          }
          field.Name = "iNewBackupMode";
          field.Type = TType.I32;
          field.ID = 3;
          oprot.WriteFieldBegin(field);
          oprot.WriteI32(INewBackupMode);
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
    public partial class SetTaskItemBackupMode_result : TBase
    {

      public SetTaskItemBackupMode_result() {
      }

      /// <summary>
      /// Skips every field of the reply body.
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
      /// Writes an empty struct, which is the entire body of a successful SetTaskItemBackupMode
      /// reply.
      /// </summary>
      public void Write(TProtocol oprot) {
        oprot.IncrementRecursionDepth();
        try
        {
          TStruct struc = new TStruct("SetTaskItemBackupMode_result");
          oprot.WriteStructBegin(struc);
          TField field = new TField();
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
