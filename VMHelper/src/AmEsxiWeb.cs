/*
 * Opens a connection to an ESXi host. Login always goes through SSH: it parses the host and port
 * out of the given URL and retries the connection test before returning an IAmEsxiWeb backed by
 * AmEsxiSSH. A separate private helper writes the URL's host into current-user Internet Explorer
 * registry keys and reports which step failed.
 */
using System;
using System.Linq;

namespace VMHelper
{
    public class AmEsxiWeb
    {
        /// <summary>
        /// On failure, the SSH reason is prefixed and null is returned in place of the instance
        /// that LoginBySSH created.
        /// </summary>
        public static Tuple<bool, string, IAmEsxiWeb> Login(string url, string user, string password)
        {
            Logger.Instance.WriteInfo("login", "test SsH");
            
                var result1 = AmEsxiWeb.LoginBySSH(url, user, password);
                if(result1.Item1)
                {
                    return result1;
                }
                else
                {
                    return new Tuple<bool, string, IAmEsxiWeb>(false, "connect to esxi host failed use ssh." + result1.Item2, null);
                }
        }

        private static string AddToTrustedSites(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return "url can not be empty";
            }
            string proto = "http";
            string host = "";
            if(url.ToLower().StartsWith("https://"))
            {
                proto = "https";
            }
            host = url.Substring(proto.Length + 3);
            string[] hostarray = host.Split('/');
            string temphost = proto + "://" + hostarray[0];
            string path = "";
            
            try
            {
                
                // path records the last step reached, so the error message shows where the
                // registry writes stopped.
                var rg = Microsoft.Win32.Registry.CurrentUser;

                string keyPath = "SOFTWARE\\MICROSOFT\\WINDOWS\\CURRENTVERSION\\INTERNET SETTINGS\\ZONEMAP\\RANGES";
                var reg = rg.OpenSubKey(keyPath, true);
                path = "1";
                var rgEsxi = reg.CreateSubKey("esxiweb");
                rgEsxi.SetValue(":Range", hostarray[0], Microsoft.Win32.RegistryValueKind.String);
                rgEsxi.SetValue(proto, 2, Microsoft.Win32.RegistryValueKind.DWord);
                rgEsxi.Close();
                reg.Close();

                path = "2";
                keyPath = "SOFTWARE\\MICROSOFT\\WINDOWS\\CURRENTVERSION\\INTERNET SETTINGS\\ZONEMAP\\EscRanges";
                reg = rg.OpenSubKey(keyPath, true);
                var rgEsc = reg.CreateSubKey("RangeEsxi", true);
                rgEsc.SetValue(":Range", hostarray[0], Microsoft.Win32.RegistryValueKind.String);
                rgEsc.SetValue(proto, 2, Microsoft.Win32.RegistryValueKind.DWord);
                rgEsc.Close();
                reg.Close();
                path = "3";
                keyPath = "SOFTWARE\\Microsoft\\Internet Explorer\\TypedURLs";
                path = "33";
                reg = rg.OpenSubKey(keyPath, true);
                path = "34";
                var names = reg.GetValueNames();
                path = "35";
                int index = 0;
                // Finds the first unused name from url1 to url999. If all are taken, index stays 0
                // and url0 is written.
                for (int i = 1; i < 1000; i++)
                {
                    if (!names.Contains<string>(string.Format("url{0}", i)))
                    {
                        index = i;
                        break;
                    }
                }
                path = "36";
                reg.SetValue(string.Format("url{0}", index), temphost);
                path = "37";
                reg.Close();
                path = "4";
                keyPath = "SOFTWARE\\Microsoft\\Internet Explorer\\DOMStorage";
                reg = rg.OpenSubKey(keyPath, true);
                var domain = reg.CreateSubKey(hostarray[0], true);

                domain.SetValue("(Default)", 23, Microsoft.Win32.RegistryValueKind.DWord);
                domain.SetValue("NumberOfSubdomains", 2, Microsoft.Win32.RegistryValueKind.DWord);
                domain.SetValue("Total", 23, Microsoft.Win32.RegistryValueKind.DWord);
                domain.Close();
                reg.Close();

                path = "5";
            }
            catch(Exception ex)
            {
                return "add url to trusted site failed: "+ path + " =>" + ex.Message;
            }
            return "";
        }

        private static Tuple<bool, string, IAmEsxiWeb> LoginBySSH(string url, string user, string password)
        {
            var protoAndUrl = new string[0];
            if (url.ToLower().StartsWith("https://"))
            {
                protoAndUrl = url.Substring(8).Split('/');
            }
            else if (url.ToLower().StartsWith("http://"))
            {
                protoAndUrl = url.Substring(7).Split('/');
            }
            else
            {
                protoAndUrl = url.Split('/');
            }
            string host1 = protoAndUrl[0];
            int port = 22;
            if (host1.IndexOf(":") > 0)
            {
                var temparray2 = host1.Split(':');
                host1 = temparray2[0];
                port = Convert.ToInt32(temparray2[1]);
            }
            AmEsxiSSH eh = new AmEsxiSSH(host1, user, password,  port);
            int testTime = 0;
            string testRes = "";
            // Up to ten attempts, one second apart. testRes is replaced on each try, so after ten
            // failures it holds the last reason followed by ";retryTime:10".
            while (testTime < 10)
            {
                testRes = eh.TestConnect();
                if (string.IsNullOrEmpty(testRes))
                {
                    return new Tuple<bool, string, IAmEsxiWeb>(true, "success", eh);
                }
                else
                {
                    testTime++;
                    System.Threading.Thread.Sleep(1000);
                    testRes += string.Format(";retryTime:{0}", testTime);
                }
            }
            return new Tuple<bool, string, IAmEsxiWeb>(false, testRes, eh);
        }
    }
}
