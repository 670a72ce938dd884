"""SSH console stand-in for the NVX device stand-in (Debian's python3-paramiko), loaded by nvx_device.py.

Each device gets a console on <ip>:22: password login with the device's account, a prompt ending in
'>', and the commands the program sends acting on the same device state the HTTPS side serves. A
device marked "new" instead runs the first-boot dialogue that creates the administrator account,
for the fixed first-boot user with an empty password; it asks again for a password shorter than 8
characters.
"""
import socket, threading

import paramiko

FIRST_BOOT_USER = "crestron"


class Server(paramiko.ServerInterface):
    def __init__(self, device):
        self.device = device
        self.user = None
        self.shell = threading.Event()

    def get_allowed_auths(self, username):
        return "password"

    def check_auth_password(self, username, password):
        d = self.device
        if d.new and username == FIRST_BOOT_USER and password == "":
            self.user = username
            return paramiko.AUTH_SUCCESSFUL
        if not d.new and username == d.conf.get("username", "admin") and password == d.conf.get("password"):
            self.user = username
            return paramiko.AUTH_SUCCESSFUL
        return paramiko.AUTH_FAILED

    def check_channel_request(self, kind, chanid):
        return paramiko.OPEN_SUCCEEDED if kind == "session" else paramiko.OPEN_FAILED_ADMINISTRATIVELY_PROHIBITED

    def check_channel_pty_request(self, *args):
        return True

    def check_channel_shell_request(self, channel):
        self.shell.set()
        return True


def lines(channel):
    buffer = b""
    while True:
        data = channel.recv(1024)
        if not data:
            return
        buffer += data
        while b"\n" in buffer or b"\r" in buffer:
            cut = min(i for i in (buffer.find(b"\n"), buffer.find(b"\r")) if i >= 0)
            line, buffer = buffer[:cut].decode(errors="replace").strip(), buffer[cut + 1:]
            if line:
                yield line


def first_boot(device, channel):
    channel.send(b"\r\nPlease create an administrator account.\r\nUsername: ")
    answers = lines(channel)
    username = next(answers)
    channel.send(b"Password: ")
    password = next(answers)
    while len(password) < 8:
        channel.send(b"Password must be at least 8 characters\r\nPassword: ")
        password = next(answers)
    channel.send(b"Verify password: ")
    if next(answers) != password:
        channel.send(b"Passwords do not match\r\n")
        return
    device.conf["username"], device.conf["password"], device.new = username, password, False
    channel.send(f"An administrator account was successfully created\r\n{device.conf['model']}>".encode())


def console(device, channel):
    prompt = f"\r\n{device.conf['model']}>"
    channel.send(prompt.encode())
    for line in lines(channel):
        words = line.split()
        command = words[0].lower()
        if command == "echo":
            reply = "Echo is on"
        elif command == "ver":
            reply = f"{device.conf['model']} [v{device.conf['firmware']}]"
        elif command == "hostname":
            reply = "Host Name: " + device.tree.get("Ethernet", {}).get("HostName", device.conf.get("hostname", ""))
        elif command == "setserialjoin" and words[1:3] == ["0", "4"] and len(words) == 4:
            device.change({"StreamTransmit": {"Streams": [{"MulticastAddress": words[3]}]}})
            reply = ""
        elif command == "getserialjoin":
            streams = device.tree.get("StreamTransmit", {}).get("Streams", [{}])
            reply = streams[0].get("MulticastAddress", "") if words[1:3] == ["0", "4"] else ""
        elif command == "getdigitaljoin":
            reply = device.joins.get(" ".join(words[1:3]), "0")
        elif command == "setdigitaljoin" and len(words) == 4:
            device.joins[" ".join(words[1:3])] = words[3]
            reply = ""
        elif command == "tftprestore":
            device.operations.append("Restore " + " ".join(words[1:]))
            reply = "Restore started"
        else:
            reply = "Bad or Incomplete Command"
        channel.send((reply + prompt).encode())


def session(device, connection, host_key):
    transport = paramiko.Transport(connection)
    transport.add_server_key(host_key)
    server = Server(device)
    try:
        transport.start_server(server=server)
        channel = transport.accept(20)
        if channel is None:
            return
        server.shell.wait(10)
        if device.new and server.user == FIRST_BOOT_USER:
            first_boot(device, channel)
        else:
            console(device, channel)
        channel.close()
    except (EOFError, StopIteration, OSError, paramiko.SSHException):
        pass
    finally:
        transport.close()


def serve(devices):
    host_key = paramiko.RSAKey.generate(2048)
    for d in devices:
        listener = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        listener.bind((d.ip, 22))
        listener.listen(8)

        def accept(listener=listener, d=d):
            while True:
                connection, _ = listener.accept()
                threading.Thread(target=session, args=(d, connection, host_key), daemon=True).start()
        threading.Thread(target=accept, daemon=True).start()
