// Stand-in for PowerShell's runspaces (System.Management.Automation.Runspaces): each open Runspace is
// one long-lived pwsh process on this machine. A WSMan connection to a host runs here too: this
// machine is the host's stand-in.
using System.Management.Automation.Remoting;

namespace System.Management.Automation.Runspaces
{
    public enum RunspaceState { BeforeOpen, Opening, Opened, Closed, Closing, Broken, Disconnecting, Disconnected, Connecting }

    public sealed class RunspaceStateInfo
    {
        internal RunspaceStateInfo(RunspaceState state, Exception reason)
        {
            State = state;
            Reason = reason;
        }

        public RunspaceState State { get; private set; }
        public Exception Reason { get; private set; }
    }

    public class Runspace : IDisposable
    {
        private readonly object sync = new object();
        private PwshProcess process;

        internal Runspace(RunspaceConnectionInfo connectionInfo, InitialSessionState initialSessionState)
        {
            ConnectionInfo = connectionInfo;
            InitialSessionState = initialSessionState;
            InstanceId = Guid.NewGuid();
            RunspaceStateInfo = new RunspaceStateInfo(RunspaceState.BeforeOpen, null);
        }

        public RunspaceConnectionInfo ConnectionInfo { get; private set; }
        public InitialSessionState InitialSessionState { get; private set; }
        public Guid InstanceId { get; private set; }
        public RunspaceStateInfo RunspaceStateInfo { get; private set; }

        public void Open()
        {
            lock (sync)
            {
                // Only a live process blocks a second Open, so a runspace that was closed can be
                // opened again, unlike PowerShell, which throws unless the state is BeforeOpen.
                if (process != null)
                    throw new InvalidRunspaceStateException("The runspace is already open.");
                try
                {
                    // A local pwsh process starts even when ConnectionInfo names a remote host,
                    // unlike PowerShell, which opens a connection to that host.
                    process = PwshProcess.Start();
                    RunspaceStateInfo = new RunspaceStateInfo(RunspaceState.Opened, null);
                }
                catch (Exception ex)
                {
                    process = null;
                    RunspaceStateInfo = new RunspaceStateInfo(RunspaceState.Broken, ex);
                    throw;
                }
            }
        }

        internal PwshProcess Process
        {
            get
            {
                lock (sync)
                {
                    if (process == null)
                        throw new InvalidRunspaceStateException("The runspace is not open. Current state: " + RunspaceStateInfo.State + ".");
                    return process;
                }
            }
        }

        public void Close()
        {
            lock (sync)
            {
                if (process == null) return;
                process.Dispose();
                process = null;
                RunspaceStateInfo = new RunspaceStateInfo(RunspaceState.Closed, null);
            }
        }

        public void Dispose() { Close(); }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace() { return new Runspace(null, InitialSessionState.CreateDefault()); }
        public static Runspace CreateRunspace(InitialSessionState initialSessionState) { return new Runspace(null, initialSessionState); }
        public static Runspace CreateRunspace(RunspaceConnectionInfo connectionInfo) { return new Runspace(connectionInfo, null); }
    }

    public class InitialSessionState
    {
        private InitialSessionState() { }
        /// <summary>
        /// Both factory methods give the same empty object, unlike PowerShell, where CreateDefault
        /// loads the built-in commands and providers and CreateDefault2 loads only the core ones.
        /// </summary>
        public static InitialSessionState CreateDefault() { return new InitialSessionState(); }
        public static InitialSessionState CreateDefault2() { return new InitialSessionState(); }
    }

    public enum AuthenticationMechanism { Default, Basic, Negotiate, NegotiateWithImplicitCredential, Credssp, Digest, Kerberos }

    public abstract class RunspaceConnectionInfo
    {
        public abstract string ComputerName { get; set; }
        public abstract PSCredential Credential { get; set; }
        public abstract AuthenticationMechanism AuthenticationMechanism { get; set; }
        public int OpenTimeout { get; set; } = 180000;
        public int OperationTimeout { get; set; } = 180000;
        public int IdleTimeout { get; set; } = -1;
        public virtual void SetSessionOptions(PSSessionOption options)
        {
            if (options == null) throw new ArgumentNullException("options");
            OpenTimeout = (int)options.OpenTimeout.TotalMilliseconds;
            OperationTimeout = (int)options.OperationTimeout.TotalMilliseconds;
            IdleTimeout = (int)options.IdleTimeout.TotalMilliseconds;
        }
    }

    public sealed class WSManConnectionInfo : RunspaceConnectionInfo
    {
        public WSManConnectionInfo() : this(new Uri("http://localhost:5985/wsman"), null, null) { }

        public WSManConnectionInfo(Uri uri) : this(uri, null, null) { }

        public WSManConnectionInfo(Uri uri, string shellUri, PSCredential credential)
        {
            ConnectionUri = uri;
            ShellUri = shellUri;
            Credential = credential;
            ComputerName = uri.Host;
            Port = uri.Port;
        }

        public Uri ConnectionUri { get; private set; }
        public string ShellUri { get; private set; }
        public int Port { get; set; }
        public override string ComputerName { get; set; }
        public override PSCredential Credential { get; set; }
        public override AuthenticationMechanism AuthenticationMechanism { get; set; }
        /// <summary>
        /// The three Skip flags here are not copied from PSSessionOption, because this class does
        /// not override SetSessionOptions, unlike PowerShell, which copies them.
        /// </summary>
        public bool SkipCACheck { get; set; }
        public bool SkipCNCheck { get; set; }
        public bool SkipRevocationCheck { get; set; }
    }
}

namespace System.Management.Automation.Remoting
{
    public sealed class PSSessionOption
    {
        public TimeSpan OpenTimeout { get; set; } = TimeSpan.FromMinutes(3);
        public TimeSpan OperationTimeout { get; set; } = TimeSpan.FromMinutes(3);
        public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromMilliseconds(-1);
        public bool SkipCACheck { get; set; }
        public bool SkipCNCheck { get; set; }
        public bool SkipRevocationCheck { get; set; }
    }
}
