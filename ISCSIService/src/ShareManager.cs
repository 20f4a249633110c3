/*
 * Keeps reference-counted connections to network share paths, so several callers can share one
 * connection and only the last release closes it. ConnectTo and Disconnect first drop a trailing
 * backslash from the path. They then work under one static lock on a static dictionary that maps
 * each path to its count, using a single static connection manager created when first needed. Both
 * return "0" on success, a non-zero result code as text when the connection manager reports
 * failure, or an exception message. Calls to ConnectTo and Disconnect for one path are meant to be
 * paired.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Serialization.Formatters.Binary;

namespace ISCSIService
{
    /// <summary>
    /// 网络共享服务
    /// </summary>
    public class ShareManager
    {
        /// <summary>
        /// Created lazily by Instance; the public constructor still lets callers make extra
        /// instances, which all share the static pool and connection manager.
        /// </summary>
        private static ShareManager instance = null;
        private static object lockObj = new object();
        /// <summary>
        /// Created by whichever of ConnectTo or Disconnect first needs it, always while holding
        /// poolLock.
        /// </summary>
        private static NetConnClr.CNetConnectMgr cNet;

        /// <summary>
        /// Guards connPools and cNet; every read and write of both in ConnectTo and Disconnect
        /// happens while holding it.
        /// </summary>
        private static object poolLock = new object();

        /// <summary>
        /// 不同的路径对应不同的连接数
        /// </summary>
        private static Dictionary<string, int> connPools { get; set; } = new Dictionary<string, int>();

        public ShareManager() 
        {
        }

        /// <summary>
        /// The outer null test skips the lock once the instance exists, and the inner test stops
        /// two threads that both saw null from each creating an instance.
        /// </summary>
        public static ShareManager Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (lockObj)
                    {
                        if (instance == null)
                        {
                            instance = new ShareManager();
                        }
                    }
                }
                return instance;
            }
        }

        public string ConnectTo(string path, string userName, string password)
        {
            if (string.IsNullOrEmpty(path))
                return "0";
            // Trimming makes a path with and without a trailing backslash share one dictionary key
            // and one count.
            if (path.EndsWith("\\"))
                path = path.Substring(0, path.Length - 1);
            lock (poolLock)
            {
                // A new path is connected first and counted only after Connect returns 0, so a
                // failed connect leaves no entry.
                if (!connPools.ContainsKey(path))
                {
                    if (cNet == null)
                    {
                        cNet = new NetConnClr.CNetConnectMgr();
                    }
                    try
                    {
                        int result = (int)cNet.Connect(path, userName, password);
                        if (result != 0)
                        {
                            return result.ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                    connPools.Add(path, 1);
                }
                else
                {
                    try
                    {
                        // Listing the folder probes whether the existing connection still works;
                        // if it does, the call only raises the count, for example from 1 to 2.
                        Directory.GetFiles(path);
                        connPools[path]++;
                        return "0";
                    }
                    catch
                    {
                        // When the probe throws, the path is connected again; on success the
                        // method returns "0" and the count keeps its old value.
                        try
                        {
                            int result = (int)cNet.Connect(path, userName, password);
                            if (result != 0)
                            {
                                return result.ToString();
                            }
                        }
                        catch (Exception ex)
                        {
                            return ex.Message;
                        }
                    }
                }
            }
            return "0";
        }

        public string Disconnect(string path)
        {
            if (string.IsNullOrEmpty(path))
                return "0";
            if (path.EndsWith("\\"))
                path = path.Substring(0, path.Length - 1);
            lock (poolLock)
            {
                // For a path with no count, Disconnect is still sent to the connection manager,
                // and Remove does nothing because there is no key.
                if (!connPools.ContainsKey(path))
                {
                    try
                    {
                        if (cNet == null)
                        {
                            cNet = new NetConnClr.CNetConnectMgr();
                        }
                        cNet.Disconnect(path);
                        connPools.Remove(path);
                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                    return "0";
                }
                else
                {
                    // Example: after two ConnectTo calls the count is 2; the first Disconnect
                    // lowers it to 1 and keeps the connection, and the second lowers it to 0,
                    // disconnects and removes the key.
                    connPools[path]--;
                    if (connPools[path] == 0)
                    {
                        try
                        {
                            cNet.Disconnect(path);
                            connPools.Remove(path);
                        }
                        catch (Exception ex)
                        {
                            return ex.Message;
                        }
                    }
                }
            }
            return "0";
        }
    }
}
