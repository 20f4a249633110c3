/*
 * Plain data records for one virtualization host: its identity, login and OS text, the hypervisor
 * it runs, and its storage volumes. HostManager.ListCenters fills a CenterInfo, and
 * ExportedFunctions copies it into the VMHost that is serialized to JSON.
 */
using System;
using System.Collections.Generic;

namespace CInvokeHY
{
    public class CenterInfo
    {
        public CenterInfo()
        {
            // Storages starts as an empty list so callers can enumerate it without a null check;
            // ListCenters later replaces it.
            Storages = new List<HostStorage>();
        }
        public string Name { get; set; }
        public string UUID { get; set; }
        public CenterInfo ObjCenter { get; set; }
        public string IPAddress { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string OSVersion { get; set; }
        public string OSDescription { get; set; }

        public HypervisorInfo Hypervisor { get; set; }
        public List<HostStorage> Storages { get; set; }

        public bool IsLocal()
        {
            return IPAddress.ToLower() == "localhost" || IPAddress == "127.0.0.1" || Hypervisor.IpAddress.ToLower() == "localhost" || Hypervisor.IpAddress == "127.0.0.1";
        }
    }

    public class HypervisorInfo
    {
        public string UUID { get; set; }
        public string Name { get; set; }
        public string ComputerName { get; set; }
        public string IpAddress { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public VirutalCategory VirutalCategory { get; set; }
        public int VirtualCategoryValue { get; set; }
        public bool HostByOS { get; set; }
    }
    public class HostStorage
    {
        public string StorageName { get; set; }
        public string StoragePath { get; set; }
        public long SizeTotal { get; set; }
        public long SizeUsed { get; set; }
    }
}
