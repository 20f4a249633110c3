#!/usr/bin/env python3
# Makes a vSphere stand-in host model (stubs/Vim25Api/HostModel.md) for the example tasks, each VM with two disks of
# 4 MiB whose bytes are set. Usage: host.py <model folder> [paid|free|vcenter] (the folder is VSPHERE_STANDIN_ROOT of
# the service). paid, free: one ESXi 127.0.0.1 of that licence (datastore1, VM "web01"); vcenter: a vCenter with the
# paid hosts 127.0.0.1 (datastore1, "web01") and 127.0.0.2 (datastore2, "db01").
import json, os, sys, uuid

root = sys.argv[1]
kind = sys.argv[2] if len(sys.argv) > 2 else "paid"
MB = 1 << 20


def vm(ds, name, vmid, bios, sizes):
    d = os.path.join(root, "vmfs", "volumes", ds, name)
    os.makedirs(d, exist_ok=True)
    vmx = ['.encoding = "UTF-8"', 'config.version = "8"', 'displayName = "%s"' % name, 'guestOS = "centos7-64"', 'virtualHW.version = "13"', 'memSize = "1024"',
           'numvcpus = "2"', 'cpuid.coresPerSocket = "1"', 'uuid.bios = "%s"' % bios, 'nvram = "%s.nvram"' % name,
           'scsi0.present = "TRUE"', 'scsi0.virtualDev = "lsilogic"',
           'ethernet0.present = "TRUE"', 'ethernet0.virtualDev = "vmxnet3"', 'ethernet0.networkName = "VM Network"',
           'ethernet0.addressType = "generated"', 'ethernet0.generatedAddress = "00:0c:29:00:00:%02x"' % int(vmid)]
    for unit, size in enumerate(sizes):
        disk = name if unit == 0 else "%s_%d" % (name, unit)
        with open(os.path.join(d, disk + "-flat.vmdk"), "wb") as f:
            f.write(bytes((i * (unit + 3) + int(vmid)) % 251 for i in range(size)))
        with open(os.path.join(d, disk + ".vmdk"), "w") as f:
            f.write("\n".join(["# Disk DescriptorFile", "version=1", 'encoding="UTF-8"', "CID=%s" % uuid.uuid5(uuid.NAMESPACE_URL, disk).hex[:8],
                               "parentCID=ffffffff", 'createType="vmfs"', "", "# Extent description",
                               'RW %d VMFS "%s-flat.vmdk"' % (size // 512, disk), "", "# The Disk Data Base", "#DDB", "",
                               'ddb.adapterType = "lsilogic"',
                               'ddb.uuid = "%s"' % " ".join("%02x" % b for b in uuid.uuid5(uuid.NAMESPACE_DNS, disk).bytes),
                               'ddb.thinProvisioned = "1"', 'ddb.virtualHWVersion = "13"']) + "\n")
        vmx += ['scsi0:%d.present = "TRUE"' % unit, 'scsi0:%d.fileName = "%s.vmdk"' % (unit, disk),
                'scsi0:%d.deviceType = "scsi-hardDisk"' % unit]
    with open(os.path.join(d, name + ".vmx"), "w") as f:
        f.write("\n".join(vmx) + "\n")
    with open(os.path.join(d, name + ".nvram"), "wb") as f:
        f.write(b"NVRAM" + bytes(59))
    return {"id": vmid, "name": name, "host": "host-%s" % ds[-1], "vmx": "[%s] %s/%s.vmx" % (ds, name, name),
            "power": "poweredOff", "folder": None, "currentSnapshot": 0, "snapshots": []}


def host(n, ip, licence):
    return {"id": "host-%d" % n, "name": ip, "licence": licence, "numCpuCores": 4, "memoryMB": 16384,
            "datastores": ["datastore%d" % n], "portgroups": ["VM Network"]}


vcenter = kind == "vcenter"
inventory = {
    "apiType": "VirtualCenter" if vcenter else "HostAgent", "version": "6.7.0", "build": "8169922", "user": "root", "password": "vmware",
    "datacenter": "ha-datacenter", "nextId": 3,
    "hosts": [host(1, "127.0.0.1", "free" if kind == "free" else "paid")] + ([host(2, "127.0.0.2", "paid")] if vcenter else []),
    "datastores": [{"id": "datastore%d" % n, "name": "datastore%d" % n, "type": "VMFS", "capacityMB": 512000,
                    "remoteHost": None, "remotePath": None} for n in ((1, 2) if vcenter else (1,))],
    "folders": [],
    "vms": [vm("datastore1", "web01", "1", "56 4d 0d 6b 1a 47 2c 5b-a8 21 2b 4b 2e 37 1e 01", [4 * MB, 4 * MB]),
            ] + ([vm("datastore2", "db01", "2", "56 4d 0d 6b 1a 47 2c 5b-a8 21 2b 4b 2e 37 1e 02", [4 * MB, 4 * MB])] if vcenter else []),
}
with open(os.path.join(root, "inventory.json"), "w") as f:
    json.dump(inventory, f, indent=2)
