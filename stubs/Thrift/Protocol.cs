// Stand-in for the old synchronous Apache Thrift C# runtime: protocol layer (TProtocol, TBinaryProtocol,
// TMultiplexedProtocol and the wire types), written from the repo's call sites and the Thrift binary protocol spec.
using System;
using System.Text;
using Thrift.Transport;

namespace Thrift.Protocol
{
    public interface TAbstractBase
    {
        void Write(TProtocol tProtocol);
    }

    public interface TBase : TAbstractBase
    {
        void Read(TProtocol tProtocol);
    }

    public enum TType : byte
    {
        Stop = 0, Void = 1, Bool = 2, Byte = 3, Double = 4, I16 = 6, I32 = 8, I64 = 10, String = 11,
        Struct = 12, Map = 13, Set = 14, List = 15
    }

    public enum TMessageType
    {
        Call = 1, Reply = 2, Exception = 3, Oneway = 4
    }

    public struct TField
    {
        public TField(string name, TType type, short id) { Name = name; Type = type; ID = id; }
        public string Name { get; set; }
        public TType Type { get; set; }
        public short ID { get; set; }
    }

    public struct TStruct
    {
        public TStruct(string name) { Name = name; }
        public string Name { get; set; }
    }

    public struct TList
    {
        public TList(TType elementType, int count) { ElementType = elementType; Count = count; }
        public TType ElementType { get; set; }
        public int Count { get; set; }
    }

    public struct TSet
    {
        public TSet(TType elementType, int count) { ElementType = elementType; Count = count; }
        public TType ElementType { get; set; }
        public int Count { get; set; }
    }

    public struct TMap
    {
        public TMap(TType keyType, TType valueType, int count) { KeyType = keyType; ValueType = valueType; Count = count; }
        public TType KeyType { get; set; }
        public TType ValueType { get; set; }
        public int Count { get; set; }
    }

    public struct TMessage
    {
        public TMessage(string name, TMessageType type, int seqid) { Name = name; Type = type; SeqID = seqid; }
        public string Name { get; set; }
        public TMessageType Type { get; set; }
        public int SeqID { get; set; }
    }

    public class TProtocolException : TException
    {
        public const int UNKNOWN = 0, INVALID_DATA = 1, NEGATIVE_SIZE = 2, SIZE_LIMIT = 3, BAD_VERSION = 4,
            NOT_IMPLEMENTED = 5, DEPTH_LIMIT = 6;
        protected int type_ = UNKNOWN;
        public TProtocolException(int type, string message) : base(message) { type_ = type; }
        public TProtocolException(int type) : this(type, "") { }
        public int getType() { return type_; }
    }

    public interface TProtocolFactory
    {
        TProtocol GetProtocol(TTransport trans);
    }

    public abstract class TProtocol : IDisposable
    {
        private const int DEFAULT_RECURSION_DEPTH = 64;
        protected TTransport trans;
        protected int recursionLimit = DEFAULT_RECURSION_DEPTH;
        protected int recursionDepth;

        protected TProtocol(TTransport trans) { this.trans = trans; }

        public TTransport Transport { get { return trans; } }
        public int RecursionLimit { get { return recursionLimit; } set { recursionLimit = value; } }

        public void IncrementRecursionDepth()
        {
            if (recursionDepth < recursionLimit) ++recursionDepth;
            else throw new TProtocolException(TProtocolException.DEPTH_LIMIT, "Depth limit exceeded");
        }

        public void DecrementRecursionDepth() { --recursionDepth; }

        public void Dispose() { Dispose(true); }

        private bool _IsDisposed;
        protected virtual void Dispose(bool disposing)
        {
            if (!_IsDisposed && disposing && trans != null) trans.Dispose();
            _IsDisposed = true;
        }

        public abstract void WriteMessageBegin(TMessage message);
        public abstract void WriteMessageEnd();
        public abstract void WriteStructBegin(TStruct struc);
        public abstract void WriteStructEnd();
        public abstract void WriteFieldBegin(TField field);
        public abstract void WriteFieldEnd();
        public abstract void WriteFieldStop();
        public abstract void WriteMapBegin(TMap map);
        public abstract void WriteMapEnd();
        public abstract void WriteListBegin(TList list);
        public abstract void WriteListEnd();
        public abstract void WriteSetBegin(TSet set);
        public abstract void WriteSetEnd();
        public abstract void WriteBool(bool b);
        public abstract void WriteByte(sbyte b);
        public abstract void WriteI16(short i16);
        public abstract void WriteI32(int i32);
        public abstract void WriteI64(long i64);
        public abstract void WriteDouble(double d);
        public virtual void WriteString(string s) { WriteBinary(Encoding.UTF8.GetBytes(s)); }
        public abstract void WriteBinary(byte[] b);

        public abstract TMessage ReadMessageBegin();
        public abstract void ReadMessageEnd();
        public abstract TStruct ReadStructBegin();
        public abstract void ReadStructEnd();
        public abstract TField ReadFieldBegin();
        public abstract void ReadFieldEnd();
        public abstract TMap ReadMapBegin();
        public abstract void ReadMapEnd();
        public abstract TList ReadListBegin();
        public abstract void ReadListEnd();
        public abstract TSet ReadSetBegin();
        public abstract void ReadSetEnd();
        public abstract bool ReadBool();
        public abstract sbyte ReadByte();
        public abstract short ReadI16();
        public abstract int ReadI32();
        public abstract long ReadI64();
        public abstract double ReadDouble();
        public virtual string ReadString() { var buf = ReadBinary(); return Encoding.UTF8.GetString(buf, 0, buf.Length); }
        public abstract byte[] ReadBinary();
    }

    /// <summary>
    /// Binary protocol: big-endian integers, strings and binaries as i32 length + bytes, strict message header
    /// (VERSION_1 | type) on write; both strict and old headers are accepted on read.
    /// </summary>
    public class TBinaryProtocol : TProtocol
    {
        protected const uint VERSION_MASK = 0xffff0000;
        protected const uint VERSION_1 = 0x80010000;
        protected bool strictRead_;
        protected bool strictWrite_ = true;
        private readonly byte[] buf = new byte[8];

        public TBinaryProtocol(TTransport trans) : this(trans, false, true) { }

        public TBinaryProtocol(TTransport trans, bool strictRead, bool strictWrite) : base(trans)
        {
            strictRead_ = strictRead;
            strictWrite_ = strictWrite;
        }

        public class Factory : TProtocolFactory
        {
            /// <summary>
            /// Always builds a protocol with strictRead false and strictWrite true. The library's
            /// Factory also has a constructor that takes both flags and passes them on.
            /// </summary>
            public TProtocol GetProtocol(TTransport trans) { return new TBinaryProtocol(trans); }
        }

        public override void WriteMessageBegin(TMessage message)
        {
            if (strictWrite_)
            {
                WriteI32((int)(VERSION_1 | (uint)message.Type));
                WriteString(message.Name);
                WriteI32(message.SeqID);
            }
            else
            {
                WriteString(message.Name);
                WriteByte((sbyte)message.Type);
                WriteI32(message.SeqID);
            }
        }

        public override void WriteMessageEnd() { }
        public override void WriteStructBegin(TStruct struc) { }
        public override void WriteStructEnd() { }

        public override void WriteFieldBegin(TField field)
        {
            WriteByte((sbyte)field.Type);
            WriteI16(field.ID);
        }

        public override void WriteFieldEnd() { }
        public override void WriteFieldStop() { WriteByte((sbyte)TType.Stop); }

        public override void WriteMapBegin(TMap map)
        {
            WriteByte((sbyte)map.KeyType);
            WriteByte((sbyte)map.ValueType);
            WriteI32(map.Count);
        }

        public override void WriteMapEnd() { }

        public override void WriteListBegin(TList list)
        {
            WriteByte((sbyte)list.ElementType);
            WriteI32(list.Count);
        }

        public override void WriteListEnd() { }

        public override void WriteSetBegin(TSet set)
        {
            WriteByte((sbyte)set.ElementType);
            WriteI32(set.Count);
        }

        public override void WriteSetEnd() { }
        public override void WriteBool(bool b) { WriteByte(b ? (sbyte)1 : (sbyte)0); }

        public override void WriteByte(sbyte b)
        {
            buf[0] = (byte)b;
            trans.Write(buf, 0, 1);
        }

        public override void WriteI16(short s) { WriteBE(s, 2); }
        public override void WriteI32(int i32) { WriteBE(i32, 4); }
        public override void WriteI64(long i64) { WriteBE(i64, 8); }
        public override void WriteDouble(double d) { WriteI64(BitConverter.DoubleToInt64Bits(d)); }

        public override void WriteBinary(byte[] b)
        {
            WriteI32(b.Length);
            trans.Write(b, 0, b.Length);
        }

        private void WriteBE(long v, int n)
        {
            for (int i = 0; i < n; i++) buf[i] = (byte)(v >> (8 * (n - 1 - i)));
            trans.Write(buf, 0, n);
        }

        private long ReadBE(int n)
        {
            trans.ReadAll(buf, 0, n);
            long v = 0;
            for (int i = 0; i < n; i++) v = (v << 8) | buf[i];
            return v;
        }

        public override TMessage ReadMessageBegin()
        {
            TMessage message = new TMessage();
            int size = ReadI32();
            if (size < 0)
            {
                uint version = (uint)size & VERSION_MASK;
                if (version != VERSION_1)
                    throw new TProtocolException(TProtocolException.BAD_VERSION, "Bad version in ReadMessageBegin: " + version);
                message.Type = (TMessageType)(size & 0x000000ff);
                message.Name = ReadString();
                message.SeqID = ReadI32();
            }
            else
            {
                if (strictRead_)
                    throw new TProtocolException(TProtocolException.BAD_VERSION, "Missing version in ReadMessageBegin, old client?");
                message.Name = ReadStringBody(size);
                message.Type = (TMessageType)ReadByte();
                message.SeqID = ReadI32();
            }
            return message;
        }

        public override void ReadMessageEnd() { }
        public override TStruct ReadStructBegin() { return new TStruct(); }
        public override void ReadStructEnd() { }

        public override TField ReadFieldBegin()
        {
            TField field = new TField();
            field.Type = (TType)ReadByte();
            if (field.Type != TType.Stop) field.ID = ReadI16();
            return field;
        }

        public override void ReadFieldEnd() { }

        public override TMap ReadMapBegin()
        {
            TMap map = new TMap();
            map.KeyType = (TType)ReadByte();
            map.ValueType = (TType)ReadByte();
            map.Count = ReadSize();
            return map;
        }

        public override void ReadMapEnd() { }

        public override TList ReadListBegin()
        {
            TList list = new TList();
            list.ElementType = (TType)ReadByte();
            list.Count = ReadSize();
            return list;
        }

        public override void ReadListEnd() { }

        public override TSet ReadSetBegin()
        {
            TSet set = new TSet();
            set.ElementType = (TType)ReadByte();
            set.Count = ReadSize();
            return set;
        }

        public override void ReadSetEnd() { }
        public override bool ReadBool() { return ReadByte() == 1; }
        public override sbyte ReadByte() { return (sbyte)ReadBE(1); }
        public override short ReadI16() { return (short)ReadBE(2); }
        public override int ReadI32() { return (int)ReadBE(4); }
        public override long ReadI64() { return ReadBE(8); }
        public override double ReadDouble() { return BitConverter.Int64BitsToDouble(ReadI64()); }

        public override byte[] ReadBinary()
        {
            int size = ReadSize();
            byte[] b = new byte[size];
            trans.ReadAll(b, 0, size);
            return b;
        }

        private string ReadStringBody(int size)
        {
            byte[] b = new byte[size];
            trans.ReadAll(b, 0, size);
            return Encoding.UTF8.GetString(b, 0, size);
        }

        private int ReadSize()
        {
            int size = ReadI32();
            if (size < 0) throw new TProtocolException(TProtocolException.NEGATIVE_SIZE, "Negative length: " + size);
            return size;
        }
    }

    /// <summary>
    /// Wraps a protocol and passes every call through.
    /// </summary>
    public abstract class TProtocolDecorator : TProtocol
    {
        private readonly TProtocol WrappedProtocol;

        protected TProtocolDecorator(TProtocol protocol) : base(protocol.Transport) { WrappedProtocol = protocol; }

        public override void WriteMessageBegin(TMessage tMessage) { WrappedProtocol.WriteMessageBegin(tMessage); }
        public override void WriteMessageEnd() { WrappedProtocol.WriteMessageEnd(); }
        public override void WriteStructBegin(TStruct tStruct) { WrappedProtocol.WriteStructBegin(tStruct); }
        public override void WriteStructEnd() { WrappedProtocol.WriteStructEnd(); }
        public override void WriteFieldBegin(TField tField) { WrappedProtocol.WriteFieldBegin(tField); }
        public override void WriteFieldEnd() { WrappedProtocol.WriteFieldEnd(); }
        public override void WriteFieldStop() { WrappedProtocol.WriteFieldStop(); }
        public override void WriteMapBegin(TMap tMap) { WrappedProtocol.WriteMapBegin(tMap); }
        public override void WriteMapEnd() { WrappedProtocol.WriteMapEnd(); }
        public override void WriteListBegin(TList tList) { WrappedProtocol.WriteListBegin(tList); }
        public override void WriteListEnd() { WrappedProtocol.WriteListEnd(); }
        public override void WriteSetBegin(TSet tSet) { WrappedProtocol.WriteSetBegin(tSet); }
        public override void WriteSetEnd() { WrappedProtocol.WriteSetEnd(); }
        public override void WriteBool(bool b) { WrappedProtocol.WriteBool(b); }
        public override void WriteByte(sbyte b) { WrappedProtocol.WriteByte(b); }
        public override void WriteI16(short i) { WrappedProtocol.WriteI16(i); }
        public override void WriteI32(int i) { WrappedProtocol.WriteI32(i); }
        public override void WriteI64(long l) { WrappedProtocol.WriteI64(l); }
        public override void WriteDouble(double v) { WrappedProtocol.WriteDouble(v); }
        public override void WriteString(string s) { WrappedProtocol.WriteString(s); }
        public override void WriteBinary(byte[] bytes) { WrappedProtocol.WriteBinary(bytes); }
        public override TMessage ReadMessageBegin() { return WrappedProtocol.ReadMessageBegin(); }
        public override void ReadMessageEnd() { WrappedProtocol.ReadMessageEnd(); }
        public override TStruct ReadStructBegin() { return WrappedProtocol.ReadStructBegin(); }
        public override void ReadStructEnd() { WrappedProtocol.ReadStructEnd(); }
        public override TField ReadFieldBegin() { return WrappedProtocol.ReadFieldBegin(); }
        public override void ReadFieldEnd() { WrappedProtocol.ReadFieldEnd(); }
        public override TMap ReadMapBegin() { return WrappedProtocol.ReadMapBegin(); }
        public override void ReadMapEnd() { WrappedProtocol.ReadMapEnd(); }
        public override TList ReadListBegin() { return WrappedProtocol.ReadListBegin(); }
        public override void ReadListEnd() { WrappedProtocol.ReadListEnd(); }
        public override TSet ReadSetBegin() { return WrappedProtocol.ReadSetBegin(); }
        public override void ReadSetEnd() { WrappedProtocol.ReadSetEnd(); }
        public override bool ReadBool() { return WrappedProtocol.ReadBool(); }
        public override sbyte ReadByte() { return WrappedProtocol.ReadByte(); }
        public override short ReadI16() { return WrappedProtocol.ReadI16(); }
        public override int ReadI32() { return WrappedProtocol.ReadI32(); }
        public override long ReadI64() { return WrappedProtocol.ReadI64(); }
        public override double ReadDouble() { return WrappedProtocol.ReadDouble(); }
        public override string ReadString() { return WrappedProtocol.ReadString(); }
        public override byte[] ReadBinary() { return WrappedProtocol.ReadBinary(); }
    }

    /// <summary>
    /// Prefixes each outgoing call's name with "ServiceName:", which TMultiplexedProcessor uses to route it.
    /// </summary>
    public class TMultiplexedProtocol : TProtocolDecorator
    {
        public const string SEPARATOR = ":";
        private readonly string ServiceName;

        public TMultiplexedProtocol(TProtocol protocol, string serviceName) : base(protocol) { ServiceName = serviceName; }

        public override void WriteMessageBegin(TMessage tMessage)
        {
            switch (tMessage.Type)
            {
                case TMessageType.Call:
                case TMessageType.Oneway:
                    base.WriteMessageBegin(new TMessage(ServiceName + SEPARATOR + tMessage.Name, tMessage.Type, tMessage.SeqID));
                    break;
                default:
                    base.WriteMessageBegin(tMessage);
                    break;
            }
        }
    }

    public static class TProtocolUtil
    {
        /// <summary>
        /// Reads past one value of the given type, including nested containers and structs.
        /// </summary>
        public static void Skip(TProtocol prot, TType type)
        {
            prot.IncrementRecursionDepth();
            try
            {
                switch (type)
                {
                    case TType.Bool: prot.ReadBool(); break;
                    case TType.Byte: prot.ReadByte(); break;
                    case TType.I16: prot.ReadI16(); break;
                    case TType.I32: prot.ReadI32(); break;
                    case TType.I64: prot.ReadI64(); break;
                    case TType.Double: prot.ReadDouble(); break;
                    case TType.String: prot.ReadBinary(); break;
                    case TType.Struct:
                        prot.ReadStructBegin();
                        while (true)
                        {
                            TField field = prot.ReadFieldBegin();
                            if (field.Type == TType.Stop) break;
                            Skip(prot, field.Type);
                            prot.ReadFieldEnd();
                        }
                        prot.ReadStructEnd();
                        break;
                    case TType.Map:
                        TMap map = prot.ReadMapBegin();
                        for (int i = 0; i < map.Count; i++) { Skip(prot, map.KeyType); Skip(prot, map.ValueType); }
                        prot.ReadMapEnd();
                        break;
                    case TType.Set:
                        TSet set = prot.ReadSetBegin();
                        for (int i = 0; i < set.Count; i++) Skip(prot, set.ElementType);
                        prot.ReadSetEnd();
                        break;
                    case TType.List:
                        TList list = prot.ReadListBegin();
                        for (int i = 0; i < list.Count; i++) Skip(prot, list.ElementType);
                        prot.ReadListEnd();
                        break;
                    default:
                        throw new TProtocolException(TProtocolException.INVALID_DATA, "Unknown data type " + type);
                }
            }
            finally
            {
                prot.DecrementRecursionDepth();
            }
        }
    }
}

namespace Thrift.Collections
{
    /// <summary>
    /// The generated files import this namespace; the repo uses nothing from it.
    /// </summary>
    public class THashSet<T> : System.Collections.Generic.HashSet<T> { }
}
