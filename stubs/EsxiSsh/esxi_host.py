# Stand-in for the state behind the ESXi shell commands (vim-cmd, vmkfstools, esxcli, vmware):
# the host model folder shared with the vSphere stand-in (layout: stubs/Vim25Api/HostModel.md),
# read and written here: inventory.json, .vmx files, disk descriptors, deltas and change tracking.
import datetime
import fcntl
import json
import os
import random
import re
import shutil
import subprocess
import sys
import time

ROOT = os.path.realpath(os.environ.get("VSPHERE_STANDIN_ROOT") or "/tmp/vsphere-standin")
DISK_KEY = re.compile(r"^((?:scsi|sata|ide|nvme)\d+:\d+)\.fileName$", re.I)


def fail(message, code=1):
    sys.stderr.write(message + "\n")
    return code


class Inventory:
    """Read-modify-write of inventory.json under a lock; written back through a .tmp and a rename."""

    def __enter__(self):
        self.lock = open(os.path.join(ROOT, "inventory.json.lock"), "a")
        fcntl.flock(self.lock, fcntl.LOCK_EX)
        for attempt in range(50):  # the vSphere stand-in replaces the file by delete and move
            try:
                with open(os.path.join(ROOT, "inventory.json"), encoding="utf-8") as f:
                    self.data = json.load(f)
                break
            except (FileNotFoundError, ValueError):
                if attempt == 49:
                    raise
                time.sleep(0.02)
        self.changed = False
        return self

    def save(self):
        self.changed = True

    def __exit__(self, kind, value, tb):
        if self.changed and kind is None:
            path = os.path.join(ROOT, "inventory.json")
            with open(path + ".tmp", "w", encoding="utf-8") as f:
                json.dump(self.data, f, indent=2)
            os.replace(path + ".tmp", path)
        self.lock.close()

    def vm(self, vmid):
        for vm in self.data.get("vms", []):
            if str(vm["id"]) == str(vmid).strip():
                return vm
        return None

    def new_id(self):
        n = int(self.data.get("nextId", 1))
        self.data["nextId"] = n + 1
        return n

    def host(self):
        return self.data["hosts"][0]


# ---- paths: "[ds] a/b.vmx", the host path /vmfs/volumes/ds/a/b.vmx and the file in the model
def real_path(path):
    """A datastore path, a /vmfs/... path or a model path, as the file in the model folder."""
    m = re.match(r"^\s*\[([^\]]+)\]\s*(.*)$", path)
    if m:
        return os.path.join(ROOT, "vmfs", "volumes", m.group(1), m.group(2))
    if path.startswith(ROOT + "/"):
        return path
    if path.startswith("/"):
        return os.path.join(ROOT, path.lstrip("/"))
    return os.path.join(ROOT, path)


def ds_path(real):
    """The model file as "[ds] a/b"; None outside vmfs/volumes/<ds>/."""
    rel = os.path.relpath(os.path.normpath(real), os.path.join(ROOT, "vmfs", "volumes"))
    if rel.startswith(".."):
        return None
    parts = rel.split("/", 1)
    return "[%s] %s" % (parts[0], parts[1] if len(parts) > 1 else "")


def host_path(real):
    return "/" + os.path.relpath(real, ROOT)


# ---- .vmx: ordered key = "value" lines
def read_vmx(path):
    with open(path, encoding="utf-8", errors="replace") as f:
        return f.read().splitlines()


def write_vmx(path, lines):
    with open(path, "w", encoding="utf-8") as f:
        f.write("\n".join(lines) + "\n")


def vmx_items(lines):
    for i, line in enumerate(lines):
        if "=" in line and not line.lstrip().startswith("#"):
            k, v = line.split("=", 1)
            v = v.strip()
            if len(v) >= 2 and v[0] == '"' and v[-1] == '"':
                v = v[1:-1]
            yield i, k.strip(), v


def vmx_get(lines, key, default=None):
    for _, k, v in vmx_items(lines):
        if k.lower() == key.lower():
            return v
    return default


def vmx_set(lines, key, value):
    for i, k, _ in vmx_items(lines):
        if k.lower() == key.lower():
            lines[i] = '%s = "%s"' % (key, value)
            return
    lines.append('%s = "%s"' % (key, value))


def vmx_remove_prefix(lines, prefix):
    lines[:] = [l for l in lines if not l.strip().lower().startswith(prefix.lower())]


def vmx_disks(lines):
    """(slot, fileName) of every disk (a .vmdk that is present and not a cd-rom)."""
    out = []
    for _, k, v in vmx_items(lines):
        m = DISK_KEY.match(k)
        if m and v.lower().endswith(".vmdk") and vmx_get(lines, m.group(1) + ".present", "TRUE").upper() != "FALSE" \
                and "cdrom" not in vmx_get(lines, m.group(1) + ".deviceType", "").lower():
            out.append((m.group(1), v))
    return out


def disk_file(vmdir, name):
    """A disk .fileName (relative to the VM folder or a /vmfs path) as a model file."""
    return real_path(name) if name.startswith("/") else os.path.join(vmdir, name)


def file_name(vmdir, real):
    """How a .vmx names a disk: relative inside the VM folder, else its /vmfs path."""
    return os.path.basename(real) if os.path.dirname(real) == vmdir else host_path(real)


# ---- disk descriptors
def read_desc(path):
    with open(path, encoding="utf-8", errors="replace") as f:
        return f.read().splitlines()


def write_desc(path, lines):
    with open(path, "w", encoding="utf-8") as f:
        f.write("\n".join(lines) + "\n")


def desc_get(lines, key):
    for line in lines:
        m = re.match(r'^\s*%s\s*=\s*"?([^"]*)"?\s*$' % re.escape(key), line)
        if m:
            return m.group(1)
    return None


def desc_set(lines, key, value, quote=True):
    text = '%s="%s"' % (key, value) if quote else "%s=%s" % (key, value)
    for i, line in enumerate(lines):
        if re.match(r"^\s*%s\s*=" % re.escape(key), line):
            lines[i] = text
            return
    # new header keys go before the extent description
    at = next((i for i, l in enumerate(lines) if l.startswith("# Extent")), len(lines))
    lines.insert(at, text)


def extents(lines):
    """[(index, sectors, kind, file)] of the extent lines."""
    out = []
    for i, line in enumerate(lines):
        m = re.match(r'^\s*(RW|RDONLY|NOACCESS)\s+(\d+)\s+(\S+)\s+"([^"]+)"', line)
        if m:
            out.append((i, int(m.group(2)), m.group(3), m.group(4)))
    return out


def uuid_text():
    b = [random.randrange(256) for _ in range(16)]
    return " ".join("%02x" % x for x in b[:8]) + "-" + " ".join("%02x" % x for x in b[8:])


def create_disk(path, size, fmt):
    stem = os.path.basename(path)[:-len(".vmdk")]
    flat = os.path.join(os.path.dirname(path), stem + "-flat.vmdk")
    with open(flat, "wb") as f:
        f.truncate(size)
    lines = ["# Disk DescriptorFile", "version=1", 'encoding="UTF-8"', "CID=%08x" % random.randrange(1 << 32),
             "parentCID=ffffffff", 'createType="vmfs"', "", "# Extent description",
             'RW %d VMFS "%s"' % ((size + 511) // 512, stem + "-flat.vmdk"), "", "# The Disk Data Base", "#DDB", "",
             'ddb.adapterType = "lsilogic"', 'ddb.uuid = "60 00 C2 %s"' % uuid_text()[9:],
             'ddb.virtualHWVersion = "13"']
    if fmt == "thin":
        lines.append('ddb.thinProvisioned = "1"')
    write_desc(path, lines)


def delete_disk(path):
    lines = read_desc(path)
    d = os.path.dirname(path)
    ctk = desc_get(lines, "changeTrackPath")
    for name in [e[3] for e in extents(lines)] + ([ctk] if ctk else []):
        if os.path.exists(os.path.join(d, name)):
            os.remove(os.path.join(d, name))
    os.remove(path)


def sparse_copy(src, dst):
    subprocess.run(["cp", "--sparse=always", src, dst], check=True)


# ---- change tracking
def change_id(desc_path):
    """The disk's current change id, raising the ctk epoch by one; None without tracking."""
    ctk = desc_get(read_desc(desc_path), "changeTrackPath")
    ctk = ctk and os.path.join(os.path.dirname(desc_path), ctk)
    if not ctk or not os.path.exists(ctk):
        return None
    with open(ctk, encoding="utf-8") as f:
        lines = f.read().splitlines()
    uuid = next(l.split("=", 1)[1] for l in lines if l.startswith("uuid="))
    at = next(i for i, l in enumerate(lines) if l.startswith("epoch="))
    epoch = int(lines[at].split("=", 1)[1])
    lines[at] = "epoch=%d" % (epoch + 1)
    with open(ctk, "w", encoding="utf-8") as f:
        f.write("\n".join(lines) + "\n")
    return "%s/%d" % (uuid, epoch)


def sync_ctk(vm):
    """Puts the .vmx CBT switches into effect (as hostd does on reload and snapshot): a fresh ctk
    file and the changeTrackPath line on each disk chain that has CBT on, neither where it is off."""
    vmx, vmdir = vm_files(vm)
    lines = read_vmx(vmx)
    on = (vmx_get(lines, "ctkEnabled") or "").upper() == "TRUE"
    for slot, chain in chains(vm).items():
        want = on and (vmx_get(lines, slot + ".ctkEnabled") or "").upper() == "TRUE"
        base = chain[-1]
        ctk_name = os.path.basename(base)[:-len(".vmdk")] + "-ctk.vmdk"
        ctk = os.path.join(os.path.dirname(base), ctk_name)
        have = desc_get(read_desc(chain[0]), "changeTrackPath") and os.path.exists(ctk)
        if want and not have:
            with open(ctk, "w", encoding="utf-8") as f:
                f.write("uuid=%s\nepoch=1\n" % uuid_text())
        elif not want and os.path.exists(ctk):
            os.remove(ctk)
        if want != bool(have):
            for desc in chain:
                d = [l for l in read_desc(desc) if not l.startswith("changeTrackPath")]
                if want:
                    desc_set(d, "changeTrackPath", ctk_name if os.path.dirname(desc) == os.path.dirname(ctk)
                             else host_path(ctk))
                write_desc(desc, d)


# ---- snapshots (one line of deltas, HostModel.md "Snapshots")
def vm_files(vm):
    vmx = real_path(vm["vmx"])
    return vmx, os.path.dirname(vmx)


def create_snapshot(inv, vm, name, description, quiesce):
    sync_ctk(vm)
    vmx, vmdir = vm_files(vm)
    k = inv.new_id()
    lines = read_vmx(vmx)
    stem = os.path.basename(vmx)[:-len(".vmx")]
    vmsn = "%s-Snapshot%d.vmsn" % (stem, k)
    shutil.copyfile(vmx, os.path.join(vmdir, vmsn))
    change_ids = {}
    for slot, name_ in vmx_disks(lines):
        top = disk_file(vmdir, name_)
        cid = change_id(top)
        if cid:
            change_ids[slot] = cid
        base = re.sub(r"-\d{6}$", "", os.path.basename(top)[:-len(".vmdk")])
        delta = os.path.join(os.path.dirname(top), "%s-%06d.vmdk" % (base, k))
        parent = read_desc(top)
        ext = extents(parent)
        delta_data = os.path.basename(delta)[:-len(".vmdk")] + "-delta.vmdk"
        sparse_copy(os.path.join(os.path.dirname(top), ext[0][3]), os.path.join(os.path.dirname(delta), delta_data))
        d = list(parent)
        desc_set(d, "CID", "%08x" % random.randrange(1 << 32), quote=False)
        desc_set(d, "parentCID", desc_get(parent, "CID") or "ffffffff", quote=False)
        desc_set(d, "createType", "vmfsSparse")
        desc_set(d, "parentFileNameHint", os.path.basename(top) if os.path.dirname(top) == os.path.dirname(delta)
                 else host_path(top))
        dext = extents(d)
        d[dext[0][0]] = 'RW %d VMFSSPARSE "%s"' % (dext[0][1], delta_data)
        for i, _, _, _ in reversed(dext[1:]):
            del d[i]
        write_desc(delta, d)
        vmx_set(lines, slot + ".fileName", file_name(vmdir, delta))
    write_vmx(vmx, lines)
    vm["snapshots"] = (vm.get("snapshots") or []) + [{
        "id": k, "name": name, "description": description,
        "created": datetime.datetime.utcnow().strftime("%Y-%m-%dT%H:%M:%S.%f")[:-3] + "Z",
        "quiesced": quiesce and vm.get("power") == "poweredOn",
        "parent": int(vm.get("currentSnapshot") or 0), "vmsn": vmsn, "changeIds": change_ids}]
    vm["currentSnapshot"] = k
    inv.save()
    return k


def chains(vm):
    """For every disk slot: its descriptor chain from the top down to the base."""
    vmx, vmdir = vm_files(vm)
    out = {}
    for slot, name in vmx_disks(read_vmx(vmx)):
        chain = [disk_file(vmdir, name)]
        while True:
            hint = desc_get(read_desc(chain[-1]), "parentFileNameHint")
            if not hint:
                break
            chain.append(disk_file(os.path.dirname(chain[-1]), hint))
        out[slot] = chain
    return out


def merge_down(vm, delta, parent, child):
    """The delta's data replace its parent's; whoever used the delta (the child delta, the .vmx
    and the other snapshots' .vmsn copies) now uses the parent."""
    d = os.path.dirname(delta)
    os.replace(os.path.join(d, extents(read_desc(delta))[0][3]),
               os.path.join(os.path.dirname(parent), extents(read_desc(parent))[0][3]))
    os.remove(delta)
    vmx, vmdir = vm_files(vm)
    for cfg in [vmx] + [os.path.join(vmdir, s["vmsn"]) for s in vm.get("snapshots") or [] if s.get("vmsn")]:
        if not os.path.exists(cfg):
            continue
        lines = read_vmx(cfg)
        for i, k, v in list(vmx_items(lines)):
            if DISK_KEY.match(k) and disk_file(vmdir, v) == delta:
                lines[i] = '%s = "%s"' % (k, file_name(vmdir, parent))
        write_vmx(cfg, lines)
    if child is not None:
        c = read_desc(child)
        desc_set(c, "parentFileNameHint", os.path.basename(parent) if os.path.dirname(parent) == os.path.dirname(child)
                 else host_path(parent))
        desc_set(c, "parentCID", desc_get(read_desc(parent), "CID") or "ffffffff", quote=False)
        write_desc(child, c)


def remove_snapshot(inv, vm, k):
    snaps = vm.get("snapshots") or []
    snap = next((s for s in snaps if int(s["id"]) == int(k)), None)
    if snap is None:
        return False
    snaps.remove(snap)
    suffix = "-%06d.vmdk" % int(k)
    for chain in chains(vm).values():
        for i, desc in enumerate(chain):
            if desc.endswith(suffix) and i + 1 < len(chain):
                merge_down(vm, desc, chain[i + 1], chain[i - 1] if i > 0 else None)
                break
    _, vmdir = vm_files(vm)
    if snap.get("vmsn") and os.path.exists(os.path.join(vmdir, snap["vmsn"])):
        os.remove(os.path.join(vmdir, snap["vmsn"]))
    for s in snaps:
        if int(s.get("parent") or 0) == int(k):
            s["parent"] = snap.get("parent", 0)
    if int(vm.get("currentSnapshot") or 0) == int(k):
        vm["currentSnapshot"] = snap.get("parent", 0)
    inv.save()
    return True


def remove_all_snapshots(inv, vm):
    for chain in chains(vm).values():
        for i in range(len(chain) - 1):
            merge_down(vm, chain[i], chain[i + 1], None)
    _, vmdir = vm_files(vm)
    for s in vm.get("snapshots") or []:
        if s.get("vmsn") and os.path.exists(os.path.join(vmdir, s["vmsn"])):
            os.remove(os.path.join(vmdir, s["vmsn"]))
    vm["snapshots"] = []
    vm["currentSnapshot"] = 0
    inv.save()
