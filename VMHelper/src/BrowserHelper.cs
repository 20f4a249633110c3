/*
 * Finds locally installed browsers through the Windows App Paths registry entries and starts one
 * with a URL. Each lookup reads the default value of a browser's App Paths key, first under
 * HKEY_LOCAL_MACHINE and then, only when that read yields null, under HKEY_CURRENT_USER, and
 * treats a null or whitespace result as not installed. OpenBrowserByOrder and GetBrowserByOrder
 * walk the same fixed order, Chrome, Edge, Firefox, 360Chrome, and stop at the first hit, while
 * GetBrowserInstall collects every hit. The typed OpenBrowserUrl overload dispatches to a
 * per-browser opener that falls back to the system default handler.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace VMHelper
{
    /// <summary>
    /// Holds no state, so every call rereads the registry and sees a browser installed or removed
    /// while the process runs on its next call.
    /// </summary>
    internal static class BrowserHelper
    {
        //    浏览器注册表位置  
        private const string ChromeAppKey = @"\Software\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe";
        /// <summary>
        /// Like the Chrome key above, each key begins with a backslash, so prefixing a hive name
        /// such as HKEY_CURRENT_USER yields a full key path for Registry.GetValue, whose empty
        /// value name selects the key's default value.
        /// </summary>
        private const string FirefoxAppKey = @"\Software\Microsoft\Windows\CurrentVersion\App Paths\firefox.exe";
        private const string MSEdgeAppKey = @"\Software\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe";
        private const string Chrome360AppKey = @"\Software\Microsoft\Windows\CurrentVersion\App Paths\360chrome.exe";

        #region 打开url

        /// <summary>
        /// 调用系统默认的浏览器
        /// </summary>
        /// <param name="url"></param>
        private static void OpenDefaultBrowserUrl(string url)
        {
            // The URL itself is passed as the file to start, so Process.Start and the system's
            // handler for that URL decide what opens it; nothing is caught here, so callers
            // without their own catch see any failure.
            Process.Start(url);
        }

        /// <summary>
        /// 调用系统默认的ie浏览器
        /// </summary>
        /// <param name="url"></param>
        private static void OpenIeBrowserUrl(string url)
        {
            // Starts iexplore.exe by name with the URL as its argument, with no registry lookup;
            // any failure propagates to the caller.
            Process.Start("iexplore.exe", url);
        }

        /// <summary>
        /// 智能调用 Chrome => Edge => FireFox => 360Chrome = > 系统默认
        /// </summary>
        /// <param name="url"></param>
        public static void OpenBrowserByOrder(string url)
        {
            // An exception from any registry read or browser start skips all remaining candidates
            // and goes straight to the default-handler attempt in the catch.
            try
            {
                //判断 Chrome
                var cpath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE" + ChromeAppKey, "", null)
                         ?? (string)Registry.GetValue(@"HKEY_CURRENT_USER" + ChromeAppKey, "", null);
             
                // The ?? falls through to HKEY_CURRENT_USER only on null, so an empty or
                // whitespace value under HKEY_LOCAL_MACHINE fails this check and the search moves
                // on to Edge without trying the user hive.
                if (!string.IsNullOrWhiteSpace(cpath))
                {
                    Process.Start(cpath, url);
                    // Returning here keeps a later browser in the order from opening the same URL
                    // a second time.
                    return;
                }

                //判断Edge
                var ecpath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE" + MSEdgeAppKey, "", null)
                          ?? (string)Registry.GetValue(@"HKEY_CURRENT_USER" + MSEdgeAppKey, "", null);
               
                if (!string.IsNullOrWhiteSpace(ecpath))
                {
                    Process.Start(ecpath, url);
                    return;
                }

                //判断火狐
                var fcpath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE" + FirefoxAppKey, "", null)
                          ?? (string)Registry.GetValue(@"HKEY_CURRENT_USER" + FirefoxAppKey, "", null);
               
                if (!string.IsNullOrWhiteSpace(fcpath))
                {
                    Process.Start(fcpath, url);
                    return;
                }

                var c3cpath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE" + Chrome360AppKey, "", null)
                       ?? (string)Registry.GetValue(@"HKEY_CURRENT_USER" + Chrome360AppKey, "", null);
               
                if (!string.IsNullOrWhiteSpace(c3cpath))
                {
                    Process.Start(c3cpath, url);
                    return;
                }

                // Reached only when none of the four App Paths lookups gives a usable path.
                OpenDefaultBrowserUrl(url);
            }
            catch
            {
                // The fallback has its own empty catch, so this method does not throw: if the
                // default handler also fails, the URL is simply not opened.
                try
                {
                    OpenDefaultBrowserUrl(url);
                }
                catch
                {

                }
            }

        }

        /// <summary>
        /// 检查当前系统用哪一个浏览器
        /// </summary>
        /// <returns></returns>
        public static BrowserType GetBrowserByOrder()
        {

            // Uses the same lookup order as OpenBrowserByOrder, so the result names the browser
            // that method would try to start, with IE returned where it would fall back to the
            // default handler.
            try
            {
                //判断 Chrome
                var cpath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE" + ChromeAppKey, "", null)
                         ?? (string)Registry.GetValue(@"HKEY_CURRENT_USER" + ChromeAppKey, "", null);

                if (!string.IsNullOrWhiteSpace(cpath))
                {
                    return BrowserType.Google;
                }

                //判断Edge
                var ecpath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE" + MSEdgeAppKey, "", null)
                          ?? (string)Registry.GetValue(@"HKEY_CURRENT_USER" + MSEdgeAppKey, "", null);

                if (!string.IsNullOrWhiteSpace(ecpath))
                {
                    return BrowserType.Edge;
                }

                //判断火狐
                var fcpath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE" + FirefoxAppKey, "", null)
                          ?? (string)Registry.GetValue(@"HKEY_CURRENT_USER" + FirefoxAppKey, "", null);

                if (!string.IsNullOrWhiteSpace(fcpath))
                {
                    return BrowserType.Firefox;
                }

                var c3cpath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE" + Chrome360AppKey, "", null)
                        ?? (string)Registry.GetValue(@"HKEY_CURRENT_USER" + Chrome360AppKey, "", null);

                if (!string.IsNullOrWhiteSpace(c3cpath))
                {
                    return BrowserType.Chrome360;
                }

                // IE is returned without any check that it is present, both when no browser is
                // found and when a lookup throws.
                return BrowserType.IE;
            }
            catch
            {
                try
                {
                    return BrowserType.IE;
                }
                catch
                {

                }
            }

            return BrowserType.IE;
        }



        /// <summary>
        /// 获取已经安装的浏览器列表
        /// </summary>
        /// <returns></returns>
        public static List<BrowserType> GetBrowserInstall()
        {
            // Unlike GetBrowserByOrder this does not stop at the first hit; the list order is
            // Google, Edge, Firefox, Chrome360, then IE.
            List<BrowserType> browsers=new List<BrowserType>();

            try
            {
                //判断 Chrome
                var cpath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE" + ChromeAppKey, "", null)
                         ?? (string)Registry.GetValue(@"HKEY_CURRENT_USER" + ChromeAppKey, "", null);

                if (!string.IsNullOrWhiteSpace(cpath))
                {
                    browsers.Add(BrowserType.Google);
                }

                //判断Edge
                var ecpath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE" + MSEdgeAppKey, "", null)
                          ?? (string)Registry.GetValue(@"HKEY_CURRENT_USER" + MSEdgeAppKey, "", null);

                if (!string.IsNullOrWhiteSpace(ecpath))
                {
                    browsers.Add(BrowserType.Edge);
                }

                //判断火狐
                var fcpath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE" + FirefoxAppKey, "", null)
                          ?? (string)Registry.GetValue(@"HKEY_CURRENT_USER" + FirefoxAppKey, "", null);

                if (!string.IsNullOrWhiteSpace(fcpath))
                {
                    browsers.Add(BrowserType.Firefox);
                }

                var c3cpath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE" + Chrome360AppKey, "", null)
                        ?? (string)Registry.GetValue(@"HKEY_CURRENT_USER" + Chrome360AppKey, "", null);

                if (!string.IsNullOrWhiteSpace(c3cpath))
                {
                    browsers.Add(BrowserType.Chrome360);
                }

                // IE is listed on any Windows platform without a registry check.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    browsers.Add(BrowserType.IE);
                }
            }
            catch
            {
                // Entries added before the failure stay in the list: for example, Chrome found and
                // then the Edge read throwing gives [Google, IE].
                browsers.Add(BrowserType.IE);
            }

            // The list is never null; it is empty only when no registry lookup finds a browser,
            // none throws, and the platform check reports a non-Windows OS.
            return browsers;
        }



        /// <summary>
        /// 调用谷歌浏览器打开url
        /// </summary>
        /// <param name="url"></param>
        private static void OpenGoogleBrowserUrl(string url)
        {
            // The per-browser openers share one shape: look up the browser's App Paths value,
            // start it with the URL, and fall back to OpenDefaultBrowserUrl when the value is
            // missing or any step throws.
            try
            {
                var cpath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE" + ChromeAppKey, "", null)
                            ?? (string)Registry.GetValue(@"HKEY_CURRENT_USER" + ChromeAppKey, "", null);

                if (string.IsNullOrWhiteSpace(cpath))
                {
                    OpenDefaultBrowserUrl(url);
                    return;
                }
                Process.Start(cpath, url);
            }
            catch
            {
                // This fallback call sits outside any try, so an exception from the default
                // handler propagates to the caller of OpenBrowserUrl.
                OpenDefaultBrowserUrl(url);
            }

        }

        /// <summary>
        /// 调用火狐浏览器打开url
        /// </summary>
        /// <param name="url"></param>
        private static void OpenFirefoxBrowserUrl(string url)
        {
            try
            {
                var fcpath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE" + FirefoxAppKey, "", null)
                             ?? (string)Registry.GetValue(@"HKEY_CURRENT_USER" + FirefoxAppKey, "", null);

                if (string.IsNullOrWhiteSpace(fcpath))
                {
                    OpenDefaultBrowserUrl(url);
                    return;
                }
                Process.Start(fcpath, url);
            }
            catch
            {
                OpenDefaultBrowserUrl(url);
            }

        }

        /// <summary>
        /// 调用MSEdge浏览器打开url
        /// </summary>
        /// <param name="url"></param>
        private static void OpenMSEdgeBrowserUrl(string url)
        {
            try
            {
                var ecpath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE" + MSEdgeAppKey, "", null)
                             ?? (string)Registry.GetValue(@"HKEY_CURRENT_USER" + MSEdgeAppKey, "", null);

                if (string.IsNullOrWhiteSpace(ecpath))
                {
                    OpenDefaultBrowserUrl(url);
                    return;
                }
                Process.Start(ecpath, url);
            }
            catch
            {
                OpenDefaultBrowserUrl(url);
            }

        }


        /// <summary>
        /// 调用360chrome浏览器打开url
        /// </summary>
        /// <param name="url"></param>
        private static void OpenChrome360BrowserUrl(string url)
        {
            try
            {
                var ecpath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE" + Chrome360AppKey, "", null)
                             ?? (string)Registry.GetValue(@"HKEY_CURRENT_USER" + Chrome360AppKey, "", null);

                if (string.IsNullOrWhiteSpace(ecpath))
                {
                    OpenDefaultBrowserUrl(url);
                    return;
                }
                Process.Start(ecpath, url);
            }
            catch
            {
                OpenDefaultBrowserUrl(url);
            }
        }

        /// <summary>
        /// 调用指定浏览器的url
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="url"></param>
        public static void OpenBrowserUrl(string fileName, string url)
        {
            // Starts the given executable directly with the URL as its argument, with no registry
            // lookup and no fallback. A call with two string arguments binds to this overload, so
            // its first string is taken as the program, not the URL.
            Process.Start(fileName, url);
        }

        /// <summary>
        /// 传入url和浏览器类型 打开浏览器
        /// </summary>
        /// <param name="url"></param>
        /// <param name="type"></param>
        public static void OpenBrowserUrl(string url, BrowserType type = BrowserType.Default)
        {
            // A call with only a URL uses BrowserType.Default and goes to the system handler; any
            // value outside the listed cases does the same.
            switch (type)
            {
                case BrowserType.Default:
                    OpenDefaultBrowserUrl(url);
                    break;

                case BrowserType.IE:
                    // IE is started by executable name only, so unlike the other listed browsers
                    // it gets no default-handler fallback when iexplore.exe cannot be started.
                    OpenIeBrowserUrl(url);
                    break;
                case BrowserType.Google:
                    OpenGoogleBrowserUrl(url);
                    break;
                case BrowserType.Firefox:
                    OpenFirefoxBrowserUrl(url);
                    break;
                case BrowserType.Edge:
                    OpenMSEdgeBrowserUrl(url);
                    break;
                case BrowserType.Chrome360:
                    OpenChrome360BrowserUrl(url);
                    break;
                default:
                    OpenDefaultBrowserUrl(url);
                    break;
            }
        }
        #endregion


    }

}
