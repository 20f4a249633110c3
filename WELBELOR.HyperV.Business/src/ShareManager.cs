/*
 * Probes a UNC share with the given credentials, checks whether an address belongs to this
 * machine, and makes sure the MSiSCSI service is running. The methods share no state and can be
 * called in any order. Callers can pass in a logs list to collect diagnostic lines.
 */
using WELBELOR.HyperV.Common;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

namespace WELBELOR.HyperV.Business
{
    public static class ShareManager
    {
        /// <summary>
        /// Returns true only when the path starts with two backslashes and Connect returns 0 within
        /// five attempts spaced one second apart. A null or too-short path throws, which is caught
        /// and returns false. The connection is always disconnected in finally, even on success, so
        /// this is a probe only. If the caller passes no list, the log lines go to a local list and
        /// are lost.
        /// </summary>
        public static bool TestShare(string sharePath, string userName, string password, List<string> logs = null)
        {
            NetConnClr.CNetConnectMgr objCNetConnectMgr = null;
            string tempPath = sharePath;
            try
            {
                if (logs == null)
                    logs = new List<string>();
                logs.Add("test conn...");
                // When the ForceISCSI setting is "true" in any letter case, the test reports false
                // without connecting.
                string forceiscsi = ConfigurationSettings.AppSettings.Get("ForceISCSI");
                if ((!string.IsNullOrEmpty(forceiscsi)) && (forceiscsi.ToLower() == "true"))
                {
                    logs.Add("  forceiscsi");
                    return false;
                }
                if (sharePath[0] == '\\' && sharePath[1] == '\\')
                {
                    objCNetConnectMgr = new NetConnClr.CNetConnectMgr();
                    // Paths longer than 248 characters are swapped for the result of
                    // DirHelper.GetShortPath before connecting.
                    if (sharePath.Length > 248)
                    {
                        logs.Add("  share path too long.");
                        tempPath = API.DirHelper.GetShortPath(sharePath, logs);

                    }
                    // A trailing separator is dropped, so "\\srv\share\" becomes "\\srv\share".
                    if (tempPath.EndsWith("\\"))
                        tempPath = tempPath.Substring(0, tempPath.Length - 1);
                    //try 5 times if conn failed
                    int trytime = 0;
                    logs.Add(" con to:" + tempPath + ",user:" + userName);
                    while (trytime < 5)
                    {
                        uint result = objCNetConnectMgr.Connect(tempPath, userName, password);
                        if (result == 0)
                            return true;
                        else
                        {
                            logs.Add(string.Format("  conn to share failed:{0}", result));
                            System.Threading.Thread.Sleep(1000);
                            trytime++;
                        }
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                (LogManager.Instance).WriteError("testShare", "conn sh failed:" + ex.Message);
                return false;
            }
            finally
            {
                // Disconnect runs after both success and failure, and its exceptions are swallowed
                // so they cannot replace the returned value.
                try
                {
                    if(objCNetConnectMgr!=null)
                        objCNetConnectMgr.Disconnect(tempPath);
                }
                catch
                { 
                }
            }
            return false;

        }

        public static bool CheckLocalIP(string callBackAddr, List<string> logs)
        {
            if (callBackAddr == "localhost" || callBackAddr == "127.0.0.1")
                return true;
            string machineName = "";
            try
            {
                machineName = System.Net.Dns.GetHostName();
                string tmp = machineName;
                // If the DNS host name is empty or contains '?', Environment.MachineName is used
                // instead and the substitution is logged.
                if (string.IsNullOrEmpty(machineName) || machineName.IndexOf("?") >= 0)
                {
                    tmp = string.IsNullOrEmpty(machineName) ? "name is null." : "name contains ?";
                    machineName = System.Environment.MachineName;
                    tmp = tmp + "=> machineName:" + machineName;
                    logs.Add("getComputerNameSuccess:" + tmp);
                }
            }catch(Exception ex)
            {
                logs.Add("getComputerNameException:" + ex.Message);
                try
                {
                    machineName = System.Environment.MachineName;
                }
                catch (Exception ex2)
                {
                    logs.Add("getComputerNameException:" + ex2.Message);
                    return false;
                }
            }
            IPAddress[] ips = Dns.GetHostAddresses(machineName);
            foreach (IPAddress ip in ips)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    if (ip.ToString() == callBackAddr)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Starts the service if it is stopped and waits while it is start-pending. Any other
        /// status counts as success, including states other than Running. An exception returns
        /// false, with its message in msg.
        /// </summary>
        public static bool TestIscsiClient(out string msg)
        {
            msg = "";
            try
            {
                System.ServiceProcess.ServiceController service = new System.ServiceProcess.ServiceController("MSiSCSI");
                int trytime = 0;

                while (true)
                {
                    // Start attempts and pending waits share one counter. For example, Stopped
                    // (start, count 1) followed by four StartPending waits (counts 2–5) makes the
                    // next pass return false.
                    if (trytime > 4)
                        return false;
                    if (service.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Stopped))
                    {
                        service.Start();
                        Thread.Sleep(1000);
                        // Refresh is needed because ServiceController caches Status, so without it
                        // the loop would keep seeing the old state.
                        service.Refresh();
                        trytime++;
                    }
                    else if (service.Status.Equals(System.ServiceProcess.ServiceControllerStatus.StartPending))
                    {
                        Thread.Sleep(1000);
                        service.Refresh();
                        trytime++;
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return false;
            }
        }
    }
}
