/*
 * Reads the local machine's Windows NT CurrentVersion registry values to classify the OS as a
 * server or client release, then derives feature checks from that classification. GetServerVersion
 * and GetClientVersion each open the key separately. They split on whether ProductName contains
 * "Server", so at most one of them returns anything other than Unknown. IsHyperVGen2Supported
 * tries the server classification first and falls back to the client one, while the other checks
 * wrap a single classification. Registry errors are caught, and the methods return Unknown, false
 * or a message text instead of throwing.
 */
using System;
using Microsoft.Win32;

namespace WELBELOR.HyperV.API
{
    /// <summary>
    /// Windows Server版本检测工具，用于确定具体的Server版本（2008/2012R2/2016/2019/2022）
    /// </summary>
    public class WindowsServerVersionDetector
    {
        /// <summary>
        /// Windows Server版本枚举
        /// </summary>
        public enum ServerVersion
        {
            /// <summary>
            /// Members ascend by release, so a &gt;= comparison means "this release or later".
            /// Unknown sorts lowest and NewerThan2022 sorts highest.
            /// </summary>
            Unknown,
            Server2008,
            Server2008R2,
            Server2012,
            Server2012R2,
            Server2016,
            Server2019,
            Server2022,
            NewerThan2022
        }

        /// <summary>
        /// Windows Client版本枚举
        /// </summary>
        public enum ClientVersion
        {
            /// <summary>
            /// Ordered by release like ServerVersion, so the callers' &gt;= comparisons depend on
            /// this member order.
            /// </summary>
            Unknown,
            Windows7,
            Windows8,
            Windows81,
            Windows10,
            Windows11,
            NewerThan11
        }

        /// <summary>
        /// 检测当前Windows Server版本
        /// </summary>
        /// <returns>Windows版本信息</returns>
        public static ServerVersion GetServerVersion()
        {
            try
            {
                // A missing value becomes an empty string, which fails the build-number parse and
                // yields Unknown.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    if (key == null)
                        return ServerVersion.Unknown;

                    string productName = key.GetValue("ProductName")?.ToString() ?? "";
                    string currentBuild = key.GetValue("CurrentBuild")?.ToString() ?? "";

                    // 确保是Server版本
                    if (!productName.Contains("Server"))
                        return ServerVersion.Unknown;

                    // 解析构建号
                    if (!int.TryParse(currentBuild, out int build))
                        return ServerVersion.Unknown;

                    // 根据构建号和产品名确定具体版本
                    if (build >= 20348 && productName.Contains("2022"))
                        return ServerVersion.Server2022;
                    
                    // Tests run newest first, and each one needs both a minimum build and the year
                    // text in ProductName. For example, "Windows Server 2012 R2 Datacenter" with
                    // build 9600 fails the 2022, 2019 and 2016 tests and stops at 2012 R2.
                    if (build >= 17763 && productName.Contains("2019"))
                        return ServerVersion.Server2019;
                    
                    if (build >= 14393 && productName.Contains("2016"))
                        return ServerVersion.Server2016;
                    
                    if (build >= 9600 && productName.Contains("2012 R2"))
                        return ServerVersion.Server2012R2;
                    
                    // This test must stay after the 2012 R2 test, because a 2012 R2 name also
                    // contains "2012". The 2008 R2 test must precede the 2008 test for the same
                    // reason.
                    if (build >= 9200 && productName.Contains("2012"))
                        return ServerVersion.Server2012;
                    
                    if (build >= 7600 && productName.Contains("2008 R2"))
                        return ServerVersion.Server2008R2;
                    
                    if (build >= 6001 && productName.Contains("2008"))
                        return ServerVersion.Server2008;

                    // 如果构建号大于已知的最高版本
                    if (build > 20348)
                        return ServerVersion.NewerThan2022;

                    // The method ends here when no year text matched and the build is 20348 or
                    // lower, such as build 9600 with a name carrying no year.
                    return ServerVersion.Unknown;
                }
            }
            catch
            {
                // Any exception while reading the registry is reported as Unknown rather than
                // propagated.
                return ServerVersion.Unknown;
            }
        }

        /// <summary>
        /// 检测当前Windows Client版本
        /// </summary>
        /// <returns>Client版本信息</returns>
        public static ClientVersion GetClientVersion()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    if (key == null)
                        return ClientVersion.Unknown;

                    string productName = key.GetValue("ProductName")?.ToString() ?? "";
                    string currentBuild = key.GetValue("CurrentBuild")?.ToString() ?? "";
                    string releaseId = key.GetValue("ReleaseId")?.ToString() ?? "";

                    // 确保是Client版本（不是Server）
                    if (productName.Contains("Server"))
                        return ClientVersion.Unknown;

                    // 解析构建号
                    if (!int.TryParse(currentBuild, out int build))
                        return ClientVersion.Unknown;

                    // 根据构建号和产品名确定具体版本
                    if (build >= 22000) // Windows 11
                    {
                        // A build of 22000 or above is Windows 11 even when ProductName still
                        // reports "Windows 10", so the build decides.
                        if (productName.Contains("11"))
                            return ClientVersion.Windows11;
                        
                        // ProductName may still say "Windows 10" on Windows 11 builds
                        return ClientVersion.Windows11;
                    }
                    else if (build >= 10240 && build <= 19045) // Windows 10
                    {
                        // Only builds 10240 through 19045 inclusive count. A build from 19046 to
                        // 21999 matches no branch and returns Unknown.
                        return ClientVersion.Windows10;
                    }
                    else if (build == 9600 && productName.Contains("8.1")) // Windows 8.1
                    {
                        // Windows 8.1 needs exactly build 9600 and "8.1" in the name, so a 9600
                        // build with other wording returns Unknown.
                        return ClientVersion.Windows81;
                    }
                    else if (build == 9200 && productName.Contains("Windows 8") && !productName.Contains("8.1")) // Windows 8
                    {
                        // Build 9200 counts as Windows 8 only if the name contains "Windows 8"
                        // without "8.1".
                        return ClientVersion.Windows8;
                    }
                    else if ((build == 7600 || build == 7601) && productName.Contains("Windows 7")) // Windows 7
                    {
                        // Both 7600 and 7601 are accepted, provided the name says "Windows 7".
                        return ClientVersion.Windows7;
                    }

                    return ClientVersion.Unknown;
                }
            }
            catch
            {
                return ClientVersion.Unknown;
            }
        }

        /// <summary>
        /// 检测是否为Windows 8.1
        /// </summary>
        /// <returns>是否为Windows 8.1</returns>
        public static bool IsWindows81()
        {
            // Reads the registry again on every call, through GetClientVersion.
            return GetClientVersion() == ClientVersion.Windows81;
        }

        /// <summary>
        /// 检测是否支持Hyper-V Gen 2虚拟机
        /// </summary>
        /// <returns>是否支持Gen 2虚拟机</returns>
        public static bool IsHyperVGen2Supported()
        {
            // Server版本检查
            ServerVersion serverVersion = GetServerVersion();
            // On a machine whose ProductName contains "Server", the answer comes from the server
            // version alone and the client check never runs.
            if (serverVersion != ServerVersion.Unknown)
            {
                // Server2012 gives false, while Server2012R2, Server2016 and NewerThan2022 give
                // true.
                return serverVersion >= ServerVersion.Server2012R2; // 2012 R2及以上版本支持
            }

            // Client版本检查
            ClientVersion clientVersion = GetClientVersion();
            // Windows81, Windows10 and Windows11 pass. Windows7, Windows8 and Unknown fail,
            // because each sorts below Windows81.
            return clientVersion >= ClientVersion.Windows81; // Windows 8.1及以上版本支持
        }

        /// <summary>
        /// 检测是否支持PowerShell Direct（Server 2016及以上）
        /// </summary>
        /// <returns>是否支持PowerShell Direct</returns>
        public static bool IsServer2016OrNewer()
        {
            ServerVersion version = GetServerVersion();
            // Unknown sorts below every release, so a client OS or an unreadable registry gives
            // false.
            return version >= ServerVersion.Server2016;
        }

        /// <summary>
        /// 获取详细的操作系统信息
        /// </summary>
        /// <returns>详细的操作系统信息</returns>
        public static string GetDetailedOSInfo()
        {
            try
            {
                // Opens the key independently of the classification methods. Each missing value
                // shows as "未知" instead of failing the whole report.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    if (key == null)
                        return "无法读取注册表";

                    string productName = key.GetValue("ProductName")?.ToString() ?? "未知";
                    string currentBuild = key.GetValue("CurrentBuild")?.ToString() ?? "未知";
                    string releaseId = key.GetValue("ReleaseId")?.ToString() ?? "未知";
                    string editionId = key.GetValue("EditionID")?.ToString() ?? "未知";
                    string installationType = key.GetValue("InstallationType")?.ToString() ?? "未知";

                    // Lines are separated by "\n" only, one "Name: value" pair per line.
                    return $"ProductName: {productName}\nCurrentBuild: {currentBuild}\n" +
                           $"ReleaseId: {releaseId}\nEditionID: {editionId}\n" +
                           $"InstallationType: {installationType}";
                }
            }
            catch (Exception ex)
            {
                // The exception is turned into a message string, so callers always get text back.
                return $"读取失败: {ex.Message}";
            }
        }
    }
}
