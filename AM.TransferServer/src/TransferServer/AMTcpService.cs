/*
 * Hosts the transfer listener as a Windows service. On start it works out its listening port and
 * the iSCSI RPC endpoint, first from app settings and then from an INI file, and tries to bring
 * the local iSCSI initiator service up. It then starts a monitor and a TMServer listener. Each
 * transfer command event is answered by handing the JSON body to MigrateServer and returning its
 * JSON result. The server field is shared by OnStart and OnStop, and both stop it; OnStop also
 * stops the monitor.
 */
using AM.TransferCore;
using System;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Channels;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace AM.TransferServer
{
    public partial class AMTcpService : ServiceBase
    {
        /// <summary>
        /// Fixed INI location. When the file exists, its Agent section overrides the port and
        /// supplies the iSCSI endpoint.
        /// </summary>
        const string config_path = @"C:\ProgramData\DORTAVIK Cyber Backup\config\config.ini";
        /// <summary>
        /// Listener created in OnStart and stopped either once StartAsync finishes or in OnStop. It
        /// stays null until OnStart reaches the constructor.
        /// </summary>
        TMServer server;

        /// <summary>
        /// Win32 INI reader: copies a key's value from a section into the buffer, or the given
        /// default when the key is missing, limited to the buffer size passed in.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, int nSize, string lpFileName);

        /// <summary>
        /// Defaults used when neither the app setting nor the INI file gives a value; IscsiIP stays
        /// empty without the INI file.
        /// </summary>
        int port = 9086;
        string IscsiIP = "";
        int IscsiPort = 9085;
        public AMTcpService()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Public entry to the same startup logic, since OnStart is protected and normally only
        /// reached through the service control manager.
        /// </summary>
        public void Start(string[] args)
        {
            this.OnStart(args);
        }
        /// <summary>
        /// Declared async void, so the service controller gets control back at the first incomplete
        /// await while the listener keeps running in the continuation.
        /// </summary>
        protected override async void OnStart(string[] args)
        {
            // Registered first so that failures in the rest of startup are logged; the handler
            // only logs and does not keep the process alive.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            // App setting 'Listener' overrides the default port; an unparsable value or 0 falls
            // back to 9086, e.g. 'abc' -> 9086, '0' -> 9086, '7000' -> 7000.
            string sPort = ConfigurationSettings.AppSettings.Get("Listener");
            if (!string.IsNullOrEmpty(sPort))
            {
                if (!int.TryParse(sPort, out port))
                {
                    port = 9086;
                }
                if (port == 0)
                {
                    port = 9086;
                }
            }
            // INI values take precedence over the app setting: the current port is passed as the
            // default, so a missing TransferPort key keeps it.
            if (System.IO.File.Exists(config_path))
            {
                // One 32-character buffer is reused for all three reads.
                StringBuilder builder = new StringBuilder(32);
                GetPrivateProfileString("Agent", "TransferPort", port.ToString(), builder, 32, config_path);
                port = int.Parse(builder.ToString());
                GetPrivateProfileString("Agent", "ServerIP", "127.0.0.1", builder, 32, config_path);
                IscsiIP = builder.ToString();
                builder.Clear();
                GetPrivateProfileString("Agent", "ISCSIRpcPort", "9085", builder, 32, config_path);
                IscsiPort = int.Parse(builder.ToString());
            }
            // Tries to bring the local iSCSI initiator service to a running state before the
            // monitor and listener start.
            TestIscsiClient();
            Logger.Instance.WriteInfo("start", "service startup by " + this.port);
            Logger.Instance.WriteInfo("start", "runDir:" + AppDomain.CurrentDomain.BaseDirectory);
            try
            {
                // The monitor receives the iSCSI endpoint read above and is stopped again in
                // OnStop.
                UtilMonitor.StartMonitor(this.IscsiIP, this.IscsiPort);
                server = new TMServer("peer1", port, "");
                // The handler fills ResponseData on the event arguments for every command
                // received.
                server.TransferCommandEvent += Server_TransferCommandEvent;
                // The token is never cancelled, so execution moves past this line only when
                // StartAsync itself completes or throws.
                await server.StartAsync(new CancellationToken());
            }
            catch (Exception e)
            {
                Logger.Instance.WriteInfo("startService", "start service ex:" + e.Message);
            }
            finally
            {
                // Runs after StartAsync returns or fails; errors from Stop are swallowed here.
                try
                {
                    if (server != null)
                    {
                        server.Stop();
                    }
                }
                catch { }
            }
        }


        /// <summary>
        /// Each command gets a fresh MigrateServer, which parses the body as JSON; the JSON string
        /// it returns becomes the response data.
        /// </summary>
        private void Server_TransferCommandEvent(object sender, TransferCommandEventArgs e)
        {
            MigrateServer mServer = new MigrateServer(e.CmdBody);
            e.ResponseData = mServer.DoOperate();
        }
        /// <summary>
        /// Stops the listener and logs any exception, then stops the monitor in every case.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                if (server != null)
                {
                    server.Stop();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.WriteInfo("stopService", "stop service ex:" + e.Message);
            }
            UtilMonitor.Stop();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.Instance.WriteInfo("unhandleEx", e.ExceptionObject.ToString());
        }

        /// <summary>
        /// Polls the MSiSCSI service for up to five rounds, one second apart. A stopped service is
        /// started, a pending start is waited on, and any other status returns true at once. It
        /// returns false if all five rounds see Stopped or StartPending, or if the controller
        /// throws. A service that only reaches Running during the fifth wait still yields false,
        /// because the loop ends before checking again.
        /// </summary>
        private static bool TestIscsiClient()
        {
            try
            {
                //Microsoft iSCSI Initiator Service
                var sc = new System.ServiceProcess.ServiceController("MSiSCSI");
                int tryTimes = 0;
                while (tryTimes <= 4)
                {
                    if (sc.Status.Equals(ServiceControllerStatus.Stopped))
                    {
                        sc.Start();
                        Thread.Sleep(1000);
                        sc.Refresh();
                        tryTimes++;
                        continue;
                    }
                    else if (sc.Status.Equals(ServiceControllerStatus.StartPending))
                    {
                        Thread.Sleep(1000);
                        sc.Refresh();
                        tryTimes++;
                        continue;
                    }
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
