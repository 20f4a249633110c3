// Stand-in for the datastore file service of an ESXi/vCenter (https://<host>/folder/<path>?dcPath=<dc>&dsName=<ds>):
// GET (files and folder listings), HEAD and PUT over the datastore folders of the host model (HostModel.md), on
// 127.0.0.1 over TLS with the host's self-signed certificate (made with openssl once, kept in the model's ssl/).
// Requests authenticate with Basic credentials (the inventory's user and password) or the vmware_soap_session cookie
// of a SOAP login.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Vim25Api
{
    /// <summary>
    /// Serves a datastore's files over HTTPS and keeps one running instance per port in a static
    /// map: EnsureStarted creates an instance, and Stop removes it and stops its listener, which
    /// makes AcceptLoop's blocked accept throw so its thread ends. The constructor loads the host
    /// model, fetches the certificate cached per model root (made by openssl into ssl/ if no pfx is
    /// there), and starts a background accept thread. Each connection then gets its own thread,
    /// which runs a TLS handshake and calls Handle until it returns false. Handle reads the request
    /// head byte by byte and checks Basic credentials against the inventory, or a session cookie
    /// against the shared Sessions map or the model's sessions/ folder. It then maps dcPath, dsName
    /// and the /folder path to a local file before it answers a PUT, GET or HEAD request.
    /// </summary>
    public class DatastoreFileService
    {
        public static readonly ConcurrentDictionary<string, string> Sessions = new ConcurrentDictionary<string, string>();
        static readonly Dictionary<int, DatastoreFileService> Running = new Dictionary<int, DatastoreFileService>();
        static readonly Dictionary<string, X509Certificate2> Certificates = new Dictionary<string, X509Certificate2>();

        readonly TcpListener m_listener;
        readonly HostModel m_model;
        readonly X509Certificate2 m_cert;

        public int Port { get; private set; }

        /// <summary>The host certificate of the model at root (DER), the one its file service presents.</summary>
        public static byte[] CertificateDer(string root) { return Certificate(new HostModel(root).Root).RawData; }

        /// <summary>Starts the service on 127.0.0.1:port for the host model at root, once per port; null when another process has the port.</summary>
        public static DatastoreFileService EnsureStarted(int port, string root)
        {
            lock (Running)
            {
                DatastoreFileService s;
                if (Running.TryGetValue(port, out s)) return s;
                try { s = new DatastoreFileService(port, root); }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                    return null;   // another process of this host serves the port
                }
                Running[port] = s;
                return s;
            }
        }

        public static void Stop(int port)
        {
            lock (Running)
            {
                DatastoreFileService s;
                if (!Running.TryGetValue(port, out s)) return;
                Running.Remove(port);
                s.m_listener.Stop();
            }
        }

        DatastoreFileService(int port, string root)
        {
            m_model = new HostModel(root);
            m_cert = Certificate(m_model.Root);
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            var t = new Thread(AcceptLoop) { IsBackground = true, Name = "datastore-file-service" };
            t.Start();
        }

        /// <summary>The host's certificate, kept in the model folder (ssl/), so every process serving or describing the host shows the same one.</summary>
        static X509Certificate2 Certificate(string root)
        {
            lock (Certificates)
            {
                X509Certificate2 c;
                if (!Certificates.TryGetValue(root, out c)) Certificates[root] = c = MakeCertificate(root);
                return c;
            }
        }

        static X509Certificate2 MakeCertificate(string root)
        {
            string dir = Path.Combine(root, "ssl");
            string key = Path.Combine(dir, "rui.key"), crt = Path.Combine(dir, "rui.crt"), pfx = Path.Combine(dir, "rui.pfx");
            if (!File.Exists(pfx))
            {
                Directory.CreateDirectory(dir);
                Run("req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 -keyout \"" + key + "\" -out \"" + crt + "\"");
                Run("pkcs12 -export -inkey \"" + key + "\" -in \"" + crt + "\" -out \"" + pfx + "\" -passout pass:vmware -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            }
            return new X509Certificate2(File.ReadAllBytes(pfx), "vmware", X509KeyStorageFlags.Exportable);
        }

        static void Run(string args)
        {
            var p = Process.Start(new ProcessStartInfo("openssl", args) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException("openssl " + args.Split(' ')[0] + " failed");
        }

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient c;
                try { c = m_listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Serve(c)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream(), false))
            {
                try
                {
                    ssl.AuthenticateAsServer(m_cert, false, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);
                    while (Handle(ssl)) { }
                }
                catch (Exception) { }
            }
        }

        static string ReadHead(Stream s)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = s.ReadByte()) >= 0)
            {
                sb.Append((char)b);
                if (sb.Length >= 4 && sb[sb.Length - 1] == '\n' && sb.ToString(sb.Length - 4, 4) == "\r\n\r\n") return sb.ToString();
            }
            return null;
        }

        static void Send(Stream s, int status, string reason, string contentType, byte[] body, bool head = false, string extra = "")
        {
            var h = "HTTP/1.1 " + status + " " + reason + "\r\nContent-Length: " + (body == null ? 0 : body.Length) + "\r\n"
                + (contentType == null ? "" : "Content-Type: " + contentType + "\r\n") + extra + "\r\n";
            var hb = Encoding.ASCII.GetBytes(h);
            s.Write(hb, 0, hb.Length);
            if (body != null && !head) s.Write(body, 0, body.Length);
            s.Flush();
        }

        /// <summary>Serves one request; false ends the connection.</summary>
        bool Handle(Stream s)
        {
            string head = ReadHead(s);
            if (head == null) return false;
            var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            var first = lines[0].Split(' ');
            if (first.Length < 3) return false;
            string method = first[0], target = first[1];
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in lines.Skip(1))
            {
                int c = l.IndexOf(':');
                if (c > 0) headers[l.Substring(0, c).Trim()] = l.Substring(c + 1).Trim();
            }
            string v;
            bool chunked = headers.TryGetValue("Transfer-Encoding", out v) && v.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0;
            long length = headers.TryGetValue("Content-Length", out v) ? long.Parse(v) : 0;
            bool expect = headers.TryGetValue("Expect", out v) && v.IndexOf("100-continue", StringComparison.OrdinalIgnoreCase) >= 0;

            var inv = m_model.Load();
            if (!Authorized(inv, headers))
            {
                if (!expect) ReadBody(s, chunked, length, null);
                Send(s, 401, "Unauthorized", "text/plain", Encoding.ASCII.GetBytes("Unauthorized"), false, "WWW-Authenticate: Basic realm=\"VMware HTTP server\"\r\n" + (expect ? "Connection: close\r\n" : ""));
                return !expect;
            }

            string path = target, query = "";
            int q = target.IndexOf('?');
            if (q >= 0) { path = target.Substring(0, q); query = target.Substring(q + 1); }
            var args = query.Split('&').Where(a => a.Contains("=")).ToDictionary(a => Uri.UnescapeDataString(a.Substring(0, a.IndexOf('=')).Replace('+', ' ')), a => Uri.UnescapeDataString(a.Substring(a.IndexOf('=') + 1).Replace('+', ' ')));
            string dc, ds;
            args.TryGetValue("dcPath", out dc);
            args.TryGetValue("dsName", out ds);
            string rel = null;
            if (path == "/folder" || path.StartsWith("/folder/"))
                rel = string.Join("/", path.Substring(7).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString));
            string local = rel == null || dc != inv.datacenter || !inv.datastores.Any(d => d.name == ds) ? null : m_model.LocalPath(ds, rel);

            if (method == "PUT")
            {
                if (local == null || rel.Length == 0 || !Directory.Exists(Path.GetDirectoryName(local)) || Directory.Exists(local))
                {
                    if (!expect) ReadBody(s, chunked, length, null);
                    Send(s, 404, "Not Found", "text/plain", Encoding.ASCII.GetBytes("Not Found"), false, expect ? "Connection: close\r\n" : "");
                    return !expect;
                }
                if (expect) { var cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"); s.Write(cont, 0, cont.Length); s.Flush(); }
                bool existed = File.Exists(local);
                using (var f = new FileStream(local, FileMode.Create, FileAccess.Write)) ReadBody(s, chunked, length, f);
                Send(s, existed ? 200 : 201, existed ? "OK" : "Created", null, null);
                return true;
            }
            ReadBody(s, chunked, length, null);
            if (method != "GET" && method != "HEAD")
            {
                Send(s, 405, "Method Not Allowed", "text/plain", Encoding.ASCII.GetBytes("Method Not Allowed"));
                return true;
            }
            if (rel != null && rel.Length == 0 && ds == null && dc == inv.datacenter)
            {
                Send(s, 200, "OK", "text/html", Listing(inv, null, "", inv.datastores.Select(d => d.name + "/").ToList()), method == "HEAD");
                return true;
            }
            if (local != null && File.Exists(local))
            {
                using (var f = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var hb = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + f.Length + "\r\nContent-Type: application/octet-stream\r\n\r\n");
                    s.Write(hb, 0, hb.Length);
                    if (method == "GET") f.CopyTo(s);
                    s.Flush();
                }
                return true;
            }
            if (local != null && Directory.Exists(local))
            {
                var names = new DirectoryInfo(local).EnumerateFileSystemInfos().OrderBy(e => e.Name, StringComparer.Ordinal).Select(e => e.Name + (e is DirectoryInfo ? "/" : "")).ToList();
                Send(s, 200, "OK", "text/html", Listing(inv, ds, rel, names), method == "HEAD");
                return true;
            }
            Send(s, 404, "Not Found", "text/plain", Encoding.ASCII.GetBytes("Not Found"), method == "HEAD");
            return true;
        }

        /// <summary>A folder listing as ESXi gives it: the parent folder's link first, then one link per entry.</summary>
        static byte[] Listing(Inventory inv, string ds, string rel, List<string> names)
        {
            string dcq = "dcPath=" + Uri.EscapeDataString(inv.datacenter);
            Func<string, string, string> href = (p, d) => "/folder" + (p.Length == 0 ? "" : "/" + string.Join("/", p.Split('/').Select(Uri.EscapeDataString)))
                + "?" + dcq + (d == null ? "" : "&amp;dsName=" + Uri.EscapeDataString(d));
            var sb = new StringBuilder("<html><head><meta http-equiv=\"content-type\" content=\"text/html; charset=utf-8\"><title>Index of " + (ds == null ? "" : ds + "/" + rel) + "</title></head><body>\n<h1>Index of " + (ds == null ? inv.datacenter : ds + "/" + rel) + "</h1>\n<table><tr><th>Name</th></tr>\n");
            string parent = rel.Contains("/") ? rel.Substring(0, rel.LastIndexOf('/')) : "";
            sb.Append("<tr><td><a href=\"" + (ds == null ? "/" : href(parent, rel.Length == 0 ? null : ds)) + "\">Parent Directory</a></td></tr>\n");
            foreach (var n in names)
            {
                string name = n.TrimEnd('/');
                string p = ds == null ? "" : (rel.Length == 0 ? name : rel + "/" + name);
                sb.Append("<tr><td><a href=\"" + href(p, ds ?? name) + "\">" + WebUtility.HtmlEncode(n) + "</a></td></tr>\n");
            }
            sb.Append("</table></body></html>\n");
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        bool Authorized(Inventory inv, Dictionary<string, string> headers)
        {
            string v;
            if (headers.TryGetValue("Authorization", out v) && v.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string up;
                try { up = Encoding.UTF8.GetString(Convert.FromBase64String(v.Substring(6).Trim())); } catch (FormatException) { return false; }
                int c = up.IndexOf(':');
                if (c > 0 && up.Substring(0, c) == inv.user && up.Substring(c + 1) == inv.password) return true;
            }
            if (headers.TryGetValue("Cookie", out v))
                foreach (var part in v.Split(';'))
                {
                    var kv = part.Trim();
                    // a session of a SOAP login in this process, or in another one on this model (its sessions/ folder)
                    if (kv.StartsWith("vmware_soap_session=") && (Sessions.ContainsKey(kv.Substring(20).Trim('"')) || File.Exists(Path.Combine(m_model.Root, "sessions", kv.Substring(20).Trim('"'))))) return true;
                }
            return false;
        }

        static void ReadBody(Stream s, bool chunked, long length, Stream to)
        {
            var buf = new byte[81920];
            if (!chunked)
            {
                while (length > 0)
                {
                    int n = s.Read(buf, 0, (int)Math.Min(buf.Length, length));
                    if (n <= 0) throw new IOException("connection closed");
                    if (to != null) to.Write(buf, 0, n);
                    length -= n;
                }
                return;
            }
            while (true)
            {
                string line = ReadLine(s);
                int size = Convert.ToInt32(line.Split(';')[0].Trim(), 16);
                if (size == 0) { while (ReadLine(s).Length > 0) { } return; }
                ReadBody(s, false, size, to);
                ReadLine(s);
            }
        }

        static string ReadLine(Stream s)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = s.ReadByte()) >= 0 && b != '\n') if (b != '\r') sb.Append((char)b);
            return sb.ToString();
        }
    }
}
