/*
 * Runs a Windows service that picks a listening port and a rate limit from app settings and an INI
 * file, builds a TMRelay with them, and awaits its startup. OnStart drives the whole lifecycle:
 * once StartAsync finishes or throws, the finally block stops the relay, and OnStop stops it as
 * well. Failures are logged, not rethrown.
 */
using AM.TransferCore;
using System;
using System.Configuration;
using System.IO;
using System.ServiceProcess;
using System.Text;

namespace AM.RelayServer
{
    public partial class RelayService : ServiceBase
    {
        public RelayService()
        {
            InitializeComponent();
        }
        TMRelay relay;

        [System.Runtime.InteropServices.DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, int nSize, string lpFileName);

        int port = 9087;
        /// <summary>
        /// Lets the startup logic run directly, outside the service control manager, with the
        /// arguments OnStart would receive.
        /// </summary>
        public void Start(string[] args)
        {
            this.OnStart(args);
        }

        protected override async void OnStart(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // An unparsable or zero Listener value falls back to 9087, so "abc" gives 9087. An
            // absent or empty setting leaves the field's default.
            string getport = System.Configuration.ConfigurationSettings.AppSettings.Get("Listener");
            if (!string.IsNullOrEmpty(getport))
            {
                if (!int.TryParse(getport,out port))
                {
                    port = 9087;
                }
                if (port==0)
                {
                    port = 9087;
                }
            }
            
            string configpath = @"C:\ProgramData\DORTAVIK Cyber Backup\config\config.ini";
            if (File.Exists(configpath))
            {
                StringBuilder sb = new StringBuilder(32);
                // The current port is passed as the default, so a missing key returns it
                // unchanged. Only a positive TransferPort, such as 9100, overrides the app
                // setting.
                GetPrivateProfileString("Agent", "TransferPort", port.ToString(), sb, 32, configpath);
                int iniPort;
                if (int.TryParse(sb.ToString(), out iniPort) && iniPort > 0)
                {
                    port = iniPort;
                }
            }

            int maxrate = 100;
            // MaxRate uses the same fallback as the port: an unparsable or zero value becomes 100.
            string maxrateValue = System.Configuration.ConfigurationSettings.AppSettings.Get("MaxRate");
            if (!string.IsNullOrEmpty(maxrateValue))
            {
                if (!int.TryParse(maxrateValue, out maxrate))
                {
                    maxrate = 100;
                }
                if (maxrate==0)
                {
                    maxrate = 100;
                }
            }

            try
            {
                this.relay = new TMRelay(port, maxrate);
                await this.relay.StartAsync();
            }
            catch (System.Exception ex)
            {
                Logger.Instance.WriteInfo("startService", $"start service ex:{ex.Message}");
            }
            finally
            {
                // This runs once StartAsync returns or throws. The null-conditional covers a
                // failed constructor, and any exception from Stop is swallowed.
                try
                {
                    this.relay?.Stop();
                }
                catch
                {
                }
            }
        }

        protected override void OnStop()
        {
            try
            {
                this.relay?.Stop();
            }
            catch (System.Exception ex)
            {
                Logger.Instance.WriteInfo("stopService", $"stop service ex:{ex.Message}");
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.Instance.WriteInfo("unhandleEx", e.ExceptionObject.ToString());
        }
    }
}
