#!/usr/bin/python3
# Stand-in for the SSH and SFTP service of a free VMware ESXi host (the ESXi shell).
# Serves 127.0.0.1 with Debian's python3-paramiko: password and keyboard-interactive login,
# one command per exec channel run by /bin/sh -c with vim-cmd, vmkfstools, esxcli and vmware
# from commands/ first on PATH, and SFTP. The host's / is the host model folder (the one the vSphere
# stand-in shares, see stubs/Vim25Api/HostModel.md), so /vmfs/volumes/<ds> is its datastore folder.
#
# Settings (flags win over environment):
#   --port / ESXI_SSH_PORT (default 22; 0 picks a free port),
#   --model / VSPHERE_STANDIN_ROOT (default /tmp/vsphere-standin),
#   --user / ESXI_SSH_USER and --password / ESXI_SSH_PASSWORD (default: user and password of the
#   model's inventory.json).
# Prints "listening 127.0.0.1:<port>" once it accepts connections.
import argparse
import json
import os
import re
import socket
import subprocess
import sys
import threading

import paramiko

HERE = os.path.dirname(os.path.abspath(__file__))


class Settings:
    def __init__(self, argv):
        p = argparse.ArgumentParser(description="ESXi shell stand-in (SSH/SFTP)")
        p.add_argument("--port", type=int, default=int(os.environ.get("ESXI_SSH_PORT", "22")))
        p.add_argument("--user", default=os.environ.get("ESXI_SSH_USER"))
        p.add_argument("--password", default=os.environ.get("ESXI_SSH_PASSWORD"))
        p.add_argument("--model", default=os.environ.get("VSPHERE_STANDIN_ROOT") or "/tmp/vsphere-standin")
        a = p.parse_args(argv)
        self.port = a.port
        self.root = os.path.realpath(a.model)
        self.user = a.user
        self.password = a.password

    def accepts(self, user, password):
        """The given user and password, else the model's as they are at this login."""
        if self.user is None or self.password is None:
            try:
                with open(os.path.join(self.root, "inventory.json"), encoding="utf-8") as f:
                    inv = json.load(f)
            except (OSError, ValueError):
                return False
        want_user = inv.get("user", "root") if self.user is None else self.user
        want_password = inv.get("password", "") if self.password is None else self.password
        return user == want_user and password == want_password


def to_host(root, text):
    """Absolute /vmfs/ paths in a command line point into the model folder."""
    return re.sub(r"(^|[\s'\"=])/vmfs/", lambda m: m.group(1) + root + "/vmfs/", text)


def from_host(root, data):
    return data.replace((root + "/vmfs/").encode(), b"/vmfs/")


class Server(paramiko.ServerInterface):
    def __init__(self, settings):
        self.s = settings

    def get_allowed_auths(self, username):
        return "password,keyboard-interactive"

    def check_auth_password(self, username, password):
        if self.s.accepts(username, password):
            return paramiko.AUTH_SUCCESSFUL
        return paramiko.AUTH_FAILED

    def check_auth_interactive(self, username, submethods):
        self.kbd_user = username
        q = paramiko.InteractiveQuery("", "")
        q.add_prompt("Password: ", False)
        return q

    def check_auth_interactive_response(self, responses):
        if len(responses) == 1 and self.s.accepts(self.kbd_user, responses[0]):
            return paramiko.AUTH_SUCCESSFUL
        return paramiko.AUTH_FAILED

    def check_channel_request(self, kind, chanid):
        if kind == "session":
            return paramiko.OPEN_SUCCEEDED
        return paramiko.OPEN_FAILED_ADMINISTRATIVELY_PROHIBITED

    def check_channel_exec_request(self, channel, command):
        threading.Thread(target=self.run, args=(channel, command.decode("utf-8", "replace")), daemon=True).start()
        return True

    def run(self, channel, command):
        root = self.s.root
        env = dict(os.environ)
        env["PATH"] = os.path.join(HERE, "commands") + ":/usr/bin:/bin"
        env["VSPHERE_STANDIN_ROOT"] = root
        env["PYTHONDONTWRITEBYTECODE"] = "1"
        try:
            p = subprocess.run(["/bin/sh", "-c", to_host(root, command)], cwd=root, env=env,
                               stdin=subprocess.DEVNULL, capture_output=True)
            if p.stdout:
                channel.sendall(from_host(root, p.stdout))
            if p.stderr:
                channel.sendall_stderr(from_host(root, p.stderr))
            channel.send_exit_status(p.returncode)
        except Exception as e:  # the channel went away
            sys.stderr.write("exec failed: %s\n" % e)
        finally:
            channel.close()


class Handle(paramiko.SFTPHandle):
    def stat(self):
        try:
            return paramiko.SFTPAttributes.from_stat(os.fstat(self.readfile.fileno()))
        except OSError as e:
            return paramiko.SFTPServer.convert_errno(e.errno)


class Sftp(paramiko.SFTPServerInterface):
    def __init__(self, server, *args, **kwargs):
        super().__init__(server, *args, **kwargs)
        self.root = server.s.root

    def real(self, path):
        # Absolute and relative paths both start at the host's "/", which is the model folder.
        return os.path.join(self.root, os.path.normpath("/" + path).lstrip("/"))

    def list_folder(self, path):
        try:
            out = []
            d = self.real(path)
            for name in os.listdir(d):
                a = paramiko.SFTPAttributes.from_stat(os.stat(os.path.join(d, name)))
                a.filename = name
                out.append(a)
            return out
        except OSError as e:
            return paramiko.SFTPServer.convert_errno(e.errno)

    def stat(self, path):
        try:
            return paramiko.SFTPAttributes.from_stat(os.stat(self.real(path)))
        except OSError as e:
            return paramiko.SFTPServer.convert_errno(e.errno)

    lstat = stat

    def open(self, path, flags, attr):
        real = self.real(path)
        try:
            fd = os.open(real, flags | getattr(os, "O_BINARY", 0), 0o644)
        except OSError as e:
            return paramiko.SFTPServer.convert_errno(e.errno)
        if flags & os.O_WRONLY:
            mode = "ab" if flags & os.O_APPEND else "wb"
        elif flags & os.O_RDWR:
            mode = "a+b" if flags & os.O_APPEND else "r+b"
        else:
            mode = "rb"
        f = os.fdopen(fd, mode)
        h = Handle(flags)
        h.filename = real
        h.readfile = f
        h.writefile = f
        return h

    def remove(self, path):
        try:
            os.remove(self.real(path))
        except OSError as e:
            return paramiko.SFTPServer.convert_errno(e.errno)
        return paramiko.SFTP_OK

    def rename(self, oldpath, newpath):
        try:
            if os.path.exists(self.real(newpath)):
                return paramiko.SFTP_FAILURE
            os.rename(self.real(oldpath), self.real(newpath))
        except OSError as e:
            return paramiko.SFTPServer.convert_errno(e.errno)
        return paramiko.SFTP_OK

    def posix_rename(self, oldpath, newpath):
        try:
            os.rename(self.real(oldpath), self.real(newpath))
        except OSError as e:
            return paramiko.SFTPServer.convert_errno(e.errno)
        return paramiko.SFTP_OK

    def mkdir(self, path, attr):
        try:
            os.mkdir(self.real(path))
        except OSError as e:
            return paramiko.SFTPServer.convert_errno(e.errno)
        return paramiko.SFTP_OK

    def rmdir(self, path):
        try:
            os.rmdir(self.real(path))
        except OSError as e:
            return paramiko.SFTPServer.convert_errno(e.errno)
        return paramiko.SFTP_OK


def serve(settings):
    key = paramiko.RSAKey.generate(2048)
    sock = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    sock.bind(("127.0.0.1", settings.port))
    sock.listen(50)
    print("listening 127.0.0.1:%d" % sock.getsockname()[1], flush=True)
    while True:
        conn, _ = sock.accept()
        threading.Thread(target=session, args=(conn, key, settings), daemon=True).start()


def session(conn, key, settings):
    t = paramiko.Transport(conn)
    t.add_server_key(key)
    t.set_subsystem_handler("sftp", paramiko.SFTPServer, Sftp)
    try:
        t.start_server(server=Server(settings))
    except Exception:
        t.close()


if __name__ == "__main__":
    serve(Settings(sys.argv[1:]))
