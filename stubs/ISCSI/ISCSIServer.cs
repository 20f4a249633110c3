// Stand-in for the ISCSI library (ISCSI.Server) the service is built on: an iSCSI target server that listens on a TCP
// port, keeps its targets with their disks, answers the login (RFC 7143, operational stage straight to full feature
// phase) and the SendTargets text request of a discovery session, logout and NOP-Out, and raises the targets'
// authorization, session-termination and log events. SCSI commands are not served: a session ends on any other PDU.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DiskAccessLibrary;
using Utilities;

namespace ISCSI.Server
{
    /// <summary>
    /// This stub's arguments carry no Accept flag for a handler to set. In the library, a handler
    /// can set Accept to false and the server then refuses the login.
    /// </summary>
    public class AuthorizationRequestArgs : EventArgs
    {
        public string InitiatorName { get; private set; }
        public IPEndPoint InitiatorEndPoint { get; private set; }

        public AuthorizationRequestArgs(string initiatorName, IPEndPoint initiatorEndPoint)
        {
            InitiatorName = initiatorName;
            InitiatorEndPoint = initiatorEndPoint;
        }
    }

    public class SessionTerminationArgs : EventArgs
    {
    }

    public class SCSITarget
    {
        public List<Disk> Disks { get; private set; }
        public event EventHandler<LogEntry> OnLogEntry;

        public SCSITarget(List<Disk> disks)
        {
            Disks = disks;
        }

        internal void Log(Severity severity, string message)
        {
            EventHandler<LogEntry> handler = OnLogEntry;
            if (handler != null)
            {
                handler(this, new LogEntry(DateTime.Now, severity, "SCSI Target", message));
            }
        }
    }

    public class ISCSITarget
    {
        public string TargetName { get; private set; }
        public SCSITarget SCSITarget { get; private set; }
        public event EventHandler<AuthorizationRequestArgs> OnAuthorizationRequest;
        public event EventHandler<SessionTerminationArgs> OnSessionTermination;

        public ISCSITarget(string targetName, List<Disk> disks)
        {
            TargetName = targetName;
            SCSITarget = new SCSITarget(disks);
        }

        internal void Authorize(AuthorizationRequestArgs args)
        {
            EventHandler<AuthorizationRequestArgs> handler = OnAuthorizationRequest;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        internal void Terminated()
        {
            EventHandler<SessionTerminationArgs> handler = OnSessionTermination;
            if (handler != null)
            {
                handler(this, new SessionTerminationArgs());
            }
        }
    }

    /// <summary>Counts the open sessions of each target.</summary>
    public class UsageCounter
    {
        private readonly Dictionary<string, int> m_sessions = new Dictionary<string, int>();

        public void NotifySessionStart(string targetName)
        {
            lock (m_sessions)
            {
                int count;
                m_sessions.TryGetValue(targetName, out count);
                m_sessions[targetName] = count + 1;
            }
        }

        public void NotifySessionTermination(string targetName)
        {
            lock (m_sessions)
            {
                int count;
                if (m_sessions.TryGetValue(targetName, out count) && count > 0)
                {
                    m_sessions[targetName] = count - 1;
                }
            }
        }
    }

    public class ISCSIServer
    {
        private class Session
        {
            public TcpClient Client;
            public ISCSITarget Target;
            public string InitiatorName;
        }

        private const byte OpNopOut = 0x00, OpLogin = 0x03, OpText = 0x04, OpLogout = 0x06;
        private const byte OpNopIn = 0x20, OpLoginResponse = 0x23, OpTextResponse = 0x24, OpLogoutResponse = 0x26;

        private readonly List<ISCSITarget> m_targets = new List<ISCSITarget>();
        private readonly List<Session> m_sessions = new List<Session>();
        private TcpListener m_listener;
        private int m_nextTSIH = 0;

        public void Start(IPEndPoint listenerEP)
        {
            TcpListener listener = new TcpListener(listenerEP);
            listener.Start();
            m_listener = listener;
            new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "iSCSI accept" }.Start();
        }

        public void Stop()
        {
            if (m_listener != null)
            {
                m_listener.Stop();
                m_listener = null;
            }
            lock (m_sessions)
            {
                foreach (Session session in m_sessions)
                {
                    session.Client.Close();
                }
            }
        }

        /// <summary>Adds a target; a target of the same name (names are case-insensitive) is an ArgumentException.</summary>
        public void AddTarget(ISCSITarget target)
        {
            lock (m_targets)
            {
                if (FindTarget(target.TargetName) != null)
                {
                    throw new ArgumentException("A target with the name " + target.TargetName + " already exists.");
                }
                m_targets.Add(target);
            }
        }

        /// <summary>Removes the target: false when it is not there, or when it has sessions and force is not set.</summary>
        public bool RemoveTarget(string targetName, bool force)
        {
            ISCSITarget target;
            lock (m_targets)
            {
                target = FindTarget(targetName);
                if (target == null)
                {
                    return false;
                }
                lock (m_sessions)
                {
                    if (!force && m_sessions.Exists(s => s.Target == target))
                    {
                        return false;
                    }
                }
                m_targets.Remove(target);
            }
            EndSessions(s => s.Target == target);
            return true;
        }

        /// <summary>Ends the sessions of the initiator (its name is the session id) on the target.</summary>
        public void RemoveTargetAndSession(string targetName, string sessionId)
        {
            EndSessions(s => s.Target != null && string.Equals(s.Target.TargetName, targetName, StringComparison.OrdinalIgnoreCase) && s.InitiatorName == sessionId);
        }

        /// <summary>Ends the session of the initiator on the target, so that it logs in anew.</summary>
        public void ResetSession(string targetName, string sessionId)
        {
            RemoveTargetAndSession(targetName, sessionId);
        }

        private ISCSITarget FindTarget(string targetName)
        {
            lock (m_targets)
            {
                return m_targets.Find(t => string.Equals(t.TargetName, targetName, StringComparison.OrdinalIgnoreCase));
            }
        }

        private void EndSessions(Predicate<Session> match)
        {
            lock (m_sessions)
            {
                foreach (Session session in m_sessions.FindAll(match))
                {
                    session.Client.Close();
                }
            }
        }

        private void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => HandleConnection(client)) { IsBackground = true, Name = "iSCSI connection" }.Start();
            }
        }

        private void HandleConnection(TcpClient client)
        {
            Session session = new Session() { Client = client };
            uint statSN = 1;
            try
            {
                NetworkStream stream = client.GetStream();
                while (true)
                {
                    byte[] bhs;
                    byte[] data;
                    if (!ReadPDU(stream, out bhs, out data))
                    {
                        break;
                    }
                    byte opcode = (byte)(bhs[0] & 0x3F);
                    bool immediate = (bhs[0] & 0x40) != 0;
                    uint cmdSN = GetUInt32(bhs, 24);
                    byte[] response = new byte[48];
                    byte[] responseData = new byte[0];
                    Array.Copy(bhs, 16, response, 16, 4);
                    SetUInt32(response, 24, statSN++);
                    SetUInt32(response, 28, immediate ? cmdSN : cmdSN + 1);
                    SetUInt32(response, 32, (immediate ? cmdSN : cmdSN + 1) + 31);
                    bool close = false;
                    if (opcode == OpLogin)
                    {
                        Dictionary<string, string> keys = ParseKeys(data);
                        response[0] = OpLoginResponse;
                        response[1] = (byte)(bhs[1] & 0x8F | 0x80);
                        Array.Copy(bhs, 8, response, 8, 6);
                        string answer = "";
                        // Only HeaderDigest and DataDigest get an answer, always None, plus
                        // TargetPortalGroupTag further on. Other operational keys the initiator
                        // offers, such as MaxRecvDataSegmentLength, get no reply in this stub,
                        // whereas the library negotiates and answers them.
                        foreach (string key in new[] { "HeaderDigest", "DataDigest" })
                        {
                            if (keys.ContainsKey(key))
                            {
                                answer += key + "=None\0";
                            }
                        }
                        string initiatorName;
                        string targetName;
                        keys.TryGetValue("InitiatorName", out initiatorName);
                        keys.TryGetValue("TargetName", out targetName);
                        string sessionType = keys.ContainsKey("SessionType") ? keys["SessionType"] : "Normal";
                        ISCSITarget target = sessionType == "Normal" ? FindTarget(targetName) : null;
                        if (string.IsNullOrEmpty(initiatorName) || (sessionType == "Normal" && string.IsNullOrEmpty(targetName)))
                        {
                            // initiator error: missing parameter
                            response[36] = 0x02;
                            response[37] = 0x07;
                            close = true;
                        }
                        else if (sessionType == "Normal" && target == null)
                        {
                            // initiator error: not found
                            response[36] = 0x02;
                            response[37] = 0x03;
                            close = true;
                        }
                        else
                        {
                            ushort tsih = (ushort)(Interlocked.Increment(ref m_nextTSIH) & 0xFFFF);
                            response[14] = (byte)(tsih >> 8);
                            response[15] = (byte)tsih;
                            if (target != null && session.Target == null)
                            {
                                answer += "TargetPortalGroupTag=1\0";
                                // The handlers' decision is never read, so every login that names
                                // a known target is admitted. The library rejects the login when a
                                // handler refuses it.
                                target.Authorize(new AuthorizationRequestArgs(initiatorName, (IPEndPoint)client.Client.RemoteEndPoint));
                                session.Target = target;
                                session.InitiatorName = initiatorName;
                                lock (m_sessions)
                                {
                                    m_sessions.Add(session);
                                }
                                target.SCSITarget.Log(Severity.Information, "Initiator " + initiatorName + " logged in to " + target.TargetName);
                            }
                        }
                        responseData = Encoding.UTF8.GetBytes(answer);
                    }
                    else if (opcode == OpText)
                    {
                        Dictionary<string, string> keys = ParseKeys(data);
                        response[0] = OpTextResponse;
                        response[1] = 0x80;
                        SetUInt32(response, 20, 0xFFFFFFFF);
                        string answer = "";
                        string sendTargets;
                        if (keys.TryGetValue("SendTargets", out sendTargets))
                        {
                            IPEndPoint local = (IPEndPoint)client.Client.LocalEndPoint;
                            lock (m_targets)
                            {
                                foreach (ISCSITarget target in m_targets)
                                {
                                    if (sendTargets == "All" || string.Equals(sendTargets, target.TargetName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        answer += "TargetName=" + target.TargetName + "\0TargetAddress=" + local.Address + ":" + local.Port + ",1\0";
                                    }
                                }
                            }
                        }
                        responseData = Encoding.UTF8.GetBytes(answer);
                    }
                    else if (opcode == OpLogout)
                    {
                        response[0] = OpLogoutResponse;
                        response[1] = 0x80;
                        close = true;
                    }
                    else if (opcode == OpNopOut && GetUInt32(bhs, 16) != 0xFFFFFFFF)
                    {
                        response[0] = OpNopIn;
                        response[1] = 0x80;
                        SetUInt32(response, 20, 0xFFFFFFFF);
                        responseData = data;
                    }
                    else if (opcode == OpNopOut)
                    {
                        continue;
                    }
                    else
                    {
                        break;
                    }
                    response[5] = (byte)(responseData.Length >> 16);
                    response[6] = (byte)(responseData.Length >> 8);
                    response[7] = (byte)responseData.Length;
                    byte[] pdu = new byte[48 + (responseData.Length + 3) / 4 * 4];
                    Array.Copy(response, pdu, 48);
                    Array.Copy(responseData, 0, pdu, 48, responseData.Length);
                    stream.Write(pdu, 0, pdu.Length);
                    if (close)
                    {
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // the connection was closed or broken
            }
            finally
            {
                client.Close();
                if (session.Target != null)
                {
                    lock (m_sessions)
                    {
                        m_sessions.Remove(session);
                    }
                    session.Target.SCSITarget.Log(Severity.Information, "Session of " + session.InitiatorName + " to " + session.Target.TargetName + " ended");
                    session.Target.Terminated();
                }
            }
        }

        /// <summary>Reads one PDU: its basic header segment and its data segment; false at the end of the stream.</summary>
        private static bool ReadPDU(Stream stream, out byte[] bhs, out byte[] data)
        {
            bhs = new byte[48];
            data = null;
            if (!ReadAll(stream, bhs, 48))
            {
                return false;
            }
            int ahsLength = bhs[4] * 4;
            int dataLength = (bhs[5] << 16) | (bhs[6] << 8) | bhs[7];
            byte[] rest = new byte[ahsLength + (dataLength + 3) / 4 * 4];
            if (!ReadAll(stream, rest, rest.Length))
            {
                return false;
            }
            data = new byte[dataLength];
            Array.Copy(rest, ahsLength, data, 0, dataLength);
            return true;
        }

        private static bool ReadAll(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        private static Dictionary<string, string> ParseKeys(byte[] data)
        {
            Dictionary<string, string> keys = new Dictionary<string, string>();
            foreach (string pair in Encoding.UTF8.GetString(data).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int index = pair.IndexOf('=');
                if (index > 0)
                {
                    keys[pair.Substring(0, index)] = pair.Substring(index + 1);
                }
            }
            return keys;
        }

        private static uint GetUInt32(byte[] buffer, int offset)
        {
            return (uint)(buffer[offset] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3]);
        }

        private static void SetUInt32(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }
    }
}
