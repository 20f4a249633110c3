// Stand-in for the old synchronous Apache Thrift C# runtime: namespace Thrift (TException, TApplicationException,
// TProcessor, TMultiplexedProcessor), written from the repo's call sites and the Thrift binary protocol spec.
using System;
using System.Collections.Generic;
using System.IO;
using Thrift.Protocol;

namespace Thrift
{
    public class TException : Exception
    {
        public TException() { }
        public TException(string message) : base(message) { }
        public TException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// The exception a processor sends back in a message of type Exception: struct {1: string message, 2: i32 type}.
    /// </summary>
    public class TApplicationException : TException
    {
        public enum ExceptionType
        {
            Unknown, UnknownMethod, InvalidMessageType, WrongMethodName, BadSequenceID, MissingResult, InternalError,
            ProtocolError, InvalidTransform, InvalidProtocol, UnsupportedClientType
        }

        protected ExceptionType type;

        public TApplicationException() { }
        public TApplicationException(ExceptionType type) { this.type = type; }
        public TApplicationException(ExceptionType type, string message) : base(message) { this.type = type; }

        public ExceptionType Type { get { return type; } }

        public static TApplicationException Read(TProtocol iprot)
        {
            string message = null;
            ExceptionType type = ExceptionType.Unknown;
            iprot.ReadStructBegin();
            while (true)
            {
                TField field = iprot.ReadFieldBegin();
                if (field.Type == TType.Stop) break;
                if (field.ID == 1 && field.Type == TType.String) message = iprot.ReadString();
                else if (field.ID == 2 && field.Type == TType.I32) type = (ExceptionType)iprot.ReadI32();
                else TProtocolUtil.Skip(iprot, field.Type);
                iprot.ReadFieldEnd();
            }
            iprot.ReadStructEnd();
            return new TApplicationException(type, message);
        }

        public void Write(TProtocol oprot)
        {
            oprot.WriteStructBegin(new TStruct("TApplicationException"));
            if (!string.IsNullOrEmpty(Message))
            {
                oprot.WriteFieldBegin(new TField("message", TType.String, 1));
                oprot.WriteString(Message);
                oprot.WriteFieldEnd();
            }
            oprot.WriteFieldBegin(new TField("type", TType.I32, 2));
            oprot.WriteI32((int)type);
            oprot.WriteFieldEnd();
            oprot.WriteFieldStop();
            oprot.WriteStructEnd();
        }
    }

    public interface TProcessor
    {
        bool Process(TProtocol iprot, TProtocol oprot);
    }

    /// <summary>
    /// Routes "ServiceName:method" calls (written by TMultiplexedProtocol) to the processor registered under
    /// ServiceName, handing it the message with the plain method name.
    /// </summary>
    public class TMultiplexedProcessor : TProcessor
    {
        private readonly Dictionary<string, TProcessor> ServiceProcessorMap = new Dictionary<string, TProcessor>();

        public void RegisterProcessor(string serviceName, TProcessor processor)
        {
            ServiceProcessorMap.Add(serviceName, processor);
        }

        private void Fail(TProtocol oprot, TMessage message, TApplicationException.ExceptionType extype, string etxt)
        {
            TApplicationException appex = new TApplicationException(extype, etxt);
            oprot.WriteMessageBegin(new TMessage(message.Name, TMessageType.Exception, message.SeqID));
            appex.Write(oprot);
            oprot.WriteMessageEnd();
            oprot.Transport.Flush();
        }

        public bool Process(TProtocol iprot, TProtocol oprot)
        {
            try
            {
                TMessage message = iprot.ReadMessageBegin();
                if (message.Type != TMessageType.Call && message.Type != TMessageType.Oneway)
                {
                    Fail(oprot, message, TApplicationException.ExceptionType.InvalidMessageType, "Message type CALL or ONEWAY expected");
                    return false;
                }
                int index = message.Name.IndexOf(TMultiplexedProtocol.SEPARATOR);
                if (index < 0)
                {
                    Fail(oprot, message, TApplicationException.ExceptionType.InvalidProtocol,
                        "Service name not found in message name: " + message.Name + ". Did you forget to use a TMultiplexProtocol in your client?");
                    return false;
                }
                string serviceName = message.Name.Substring(0, index);
                TProcessor actualProcessor;
                if (!ServiceProcessorMap.TryGetValue(serviceName, out actualProcessor))
                {
                    Fail(oprot, message, TApplicationException.ExceptionType.InternalError,
                        "Service name not found: " + serviceName + ". Did you forget to call RegisterProcessor()?");
                    return false;
                }
                TMessage newMessage = new TMessage(message.Name.Substring(serviceName.Length + TMultiplexedProtocol.SEPARATOR.Length),
                    message.Type, message.SeqID);
                return actualProcessor.Process(new StoredMessageProtocol(iprot, newMessage), oprot);
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Gives back the already-read message header once, then reads on from the wrapped protocol.
        /// </summary>
        private class StoredMessageProtocol : TProtocolDecorator
        {
            private TMessage MsgBegin;

            public StoredMessageProtocol(TProtocol protocol, TMessage messageBegin) : base(protocol) { MsgBegin = messageBegin; }

            public override TMessage ReadMessageBegin() { return MsgBegin; }
        }
    }
}
