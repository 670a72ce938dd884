#!/usr/bin/env python3
"""NVX device stand-in for the tests: serves one or more devices, each on its own loopback address.

Each device keeps a JSON tree rooted at "Device" (seeded by the test) and changes it only with what
the program sends: HTTPS on <ip>:443 (login on /userlogin.html, GET /Device[/Section], JSON and
multipart writes, /Device/Longpoll held until a change), and the UDP discovery reply on 41794.
A plain-HTTP control port on 127.0.0.1 lets a test read a device's state back or make a change on
the device's side: GET /state/<ip>, POST /state/<ip> with {"Device": {...}}.

Usage: nvx_device.py CONFIG.json CONTROL_PORT. CONFIG: {"devices": [{"ip", "model", "firmware",
"hostname", "tsid", "mac", "username", "password", "new", "broadcast", "tree": {...}}]}
"""
import base64, copy, json, os, secrets, socket, ssl, subprocess, sys, tempfile, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlparse

DISCOVERY_PORT = 41794
# A client that drops a held long-poll is no error worth a trace.
ThreadingHTTPServer.handle_error = lambda self, request, address: None


def merge(target, change):
    """Merges change into target. An empty object deletes the key it names, as a device reports a
    removed entry; a list of objects merges item by item, any other list is replaced."""
    for key, value in change.items():
        if isinstance(target, list):
            key = int(key)
            target.extend({} for _ in range(key + 1 - len(target)))
        current = target[key] if isinstance(target, list) else target.get(key)
        if value == {} and isinstance(target, dict):
            target.pop(key, None)
        elif isinstance(value, dict) and isinstance(current, (dict, list)):
            merge(current, value)
        elif isinstance(value, list) and isinstance(current, list) and all(isinstance(v, dict) for v in value):
            merge(current, dict(enumerate(value)))
        else:
            target[key] = copy.deepcopy(value)


def results(change, path="Device"):
    """One action result for every value the change set."""
    out = []
    for key, value in change.items():
        if isinstance(value, dict) and value:
            out += results(value, f"{path}.{key}")
        elif isinstance(value, list) and value and all(isinstance(v, dict) for v in value):
            for i, item in enumerate(value):
                out += results(item, f"{path}.{key}[{i}]")
        else:
            out.append({"Path": path, "Property": key, "StatusId": 0, "StatusInfo": "OK"})
    return out


def nest(segments, value):
    for segment in reversed(segments):
        value = {segment: value}
    return value


class Device:
    def __init__(self, conf):
        self.conf = conf
        self.ip = conf["ip"]
        self.tree = conf.get("tree", {})
        self.files = {}
        self.sessions = {}
        self.logins = 0
        self.new = conf.get("new", False)
        self.changes = threading.Condition()
        self.version = 0
        self.last_change = {}
        self.requests = []

    def change(self, device_change):
        with self.changes:
            merge(self.tree, device_change)
            self.version += 1
            self.last_change = device_change
            self.changes.notify_all()

    def discovery_reply(self):
        c = self.conf
        description = f"{c['model']} [v{c['firmware']} (Jan 10 2024), #{c.get('tsid', '0A1B2C3D')}]"
        hostname = c.get("hostname", "NVX").encode()
        return (b"\x15\x00\x00\x00\x01\x84\x00\x00\x00\x00" + hostname + b"\x00" * 4 + description.encode()
                + f" @E-{c.get('mac', '00107F000001')}".encode())


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    @property
    def device(self):
        return self.server.device

    def reply(self, status, body=None, headers=()):
        data = b"" if body is None else (body if isinstance(body, bytes) else json.dumps(body).encode())
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Type", "application/json" if not isinstance(body, bytes) else "application/octet-stream")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def session(self):
        for part in (self.headers.get("Cookie") or "").split(";"):
            name, _, value = part.strip().partition("=")
            if name == "userstr" and value in self.device.sessions:
                return value
        return None

    def segments(self):
        return [unquote(s) for s in urlparse(self.path).path.split("/")[2:] if s]

    def do_GET(self):
        path = urlparse(self.path).path
        if path == "/createUser.html":
            return self.reply(200, {}, [("Set-Cookie", f"TRACKID={secrets.token_hex(8)}; Path=/; Secure")])
        if not self.session():
            return self.reply(401, {"Error": "Unauthorized"})
        if path == "/Device/Longpoll":
            return self.longpoll()
        if path == "/Device" or path.startswith("/Device/"):
            node = self.device.tree
            for segment in self.segments():
                node = node[int(segment)] if isinstance(node, list) else node.get(segment)
                if node is None:
                    return self.reply(404, {"Error": "Not Found"})
            return self.reply(200, {"Device": nest(self.segments(), node)})
        if path in self.device.files:
            return self.reply(200, self.device.files[path])
        return self.reply(404, {"Error": "Not Found"})

    def longpoll(self):
        d = self.device
        with d.changes:
            start = d.version
            d.changes.wait_for(lambda: d.version != start, timeout=20)
            change = d.last_change if d.version != start else {}
        self.reply(200, {"Device": change})

    def do_POST(self):
        path = urlparse(self.path).path
        if path == "/userlogin.html":
            return self.login()
        if path == "/Device/Authentication" and self.device.new:
            return self.create_user()
        return self.write()

    def do_PUT(self):
        self.write()

    def do_PATCH(self):
        self.write()

    def do_DELETE(self):
        if not self.session():
            return self.reply(401, {"Error": "Unauthorized"})
        segments = self.segments()
        node = self.device.tree
        for segment in segments[:-1]:
            node = node[int(segment)] if isinstance(node, list) else node.setdefault(segment, {})
        removed = node.pop(segments[-1], None) if isinstance(node, dict) else None
        self.device.change({})
        self.reply(200 if removed is not None else 404, {"Device": {}, "Actions": [{"Results": [
            {"Path": "Device." + ".".join(segments[:-1]), "Property": segments[-1], "StatusId": 0 if removed is not None else -1}]}]})

    def login(self):
        form = parse_qs(self.body().decode())
        d = self.device
        if d.new:
            return self.reply(302, None, [("Location", "/createUser.html")])
        if form.get("login", [""])[0] != d.conf.get("username", "admin") or form.get("passwd", [""])[0] != d.conf.get("password", ""):
            return self.reply(403, {"Error": "Forbidden"})
        session, token = secrets.token_hex(16), secrets.token_hex(16)
        d.sessions[session] = token
        d.logins += 1
        self.reply(200, {}, [("Set-Cookie", f"userstr={session}; Path=/; Secure"), ("CREST-XSRF-TOKEN", token)])

    def create_user(self):
        state = json.loads(self.body()).get("Device", {}).get("Authentication", {}).get("AuthenticationState", {})
        d = self.device
        if state.get("AdminUsername") and state.get("AdminPassword") and state.get("IsEnabled"):
            d.conf["username"], d.conf["password"], d.new = state["AdminUsername"], state["AdminPassword"], False
            return self.reply(200, {"Device": {}, "Actions": [{"Results": [{"Path": "Device.Authentication.AuthenticationState",
                                                                             "Property": "IsEnabled", "StatusId": "0"}]}]})
        self.reply(400, {"Error": "Bad Request"})

    def multipart(self, data):
        boundary = self.headers.get("Content-Type").split("boundary=")[1].strip().strip('"').encode()
        parts = {}
        for chunk in data.split(b"--" + boundary)[1:]:
            if chunk.startswith(b"--"):
                break
            head, _, content = chunk.strip(b"\r\n").partition(b"\r\n\r\n")
            disposition = {}
            for line in head.decode().split("\r\n"):
                if line.lower().startswith("content-disposition"):
                    for item in line.split(";")[1:]:
                        key, _, value = item.strip().partition("=")
                        disposition[key] = value.strip('"')
            parts[disposition.get("name", "")] = (disposition.get("filename"), content)
        return parts

    def write(self):
        session = self.session()
        if not session:
            return self.reply(401, {"Error": "Unauthorized"})
        data = self.body()
        content_type = self.headers.get("Content-Type", "")
        d = self.device
        d.requests.append({"method": self.command, "path": urlparse(self.path).path, "type": content_type})
        if content_type.startswith("multipart/form-data"):
            parts = self.multipart(data)
            payload = parts.pop("RequestPayload", (None, None))[1] or parts.pop("", (None, b"{}"))[1]
            change = json.loads(payload or b"{}")
            for name, (filename, content) in parts.items():
                if filename is not None:
                    d.files[f"{urlparse(self.path).path}/{name}/{filename}"] = content
                    d.files["/" + filename] = content
        else:
            if content_type.startswith("application/json") and self.headers.get("X-CREST-XSRF-TOKEN") != d.sessions[session]:
                return self.reply(403, {"Error": "Bad XSRF token"})
            change = json.loads(data or b"{}")
        segments = self.segments()
        if segments and isinstance(change, dict) and len(change) == 1 and segments[-1] in change:
            segments = segments[:-1]
        if segments:
            change = {"Device": nest(segments, change)}
        device_change = change.get("Device", {}) if isinstance(change, dict) else {}
        d.change(device_change)
        self.reply(200, {"Device": device_change, "Actions": [{"Results": results(device_change)}]})


class Control(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def do_GET(self):
        d = self.server.devices[self.path.split("/")[2]]
        body = json.dumps({"Device": d.tree, "files": {k: base64.b64encode(v).decode() for k, v in d.files.items()},
                           "logins": d.logins, "requests": d.requests, "conf": d.conf, "new": d.new}).encode()
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        d = self.server.devices[self.path.split("/")[2]]
        change = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)))
        d.change(change.get("Device", {}))
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()


def certificate(directory):
    key, cert = os.path.join(directory, "key.pem"), os.path.join(directory, "cert.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", cert,
                    "-days", "2", "-subj", "/CN=nvx-stand-in"], check=True, capture_output=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    return context


def discovery(devices):
    """Answers requests sent to a device's own address, and broadcasts for the devices that hear them."""
    def serve(sock, answering):
        while True:
            data, sender = sock.recvfrom(2048)
            if data[:1] != b"\x14":
                continue
            for d in answering:
                d.udp.sendto(d.discovery_reply(), sender)
    for d in devices:
        d.udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        d.udp.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        d.udp.bind((d.ip, DISCOVERY_PORT))
        threading.Thread(target=serve, args=(d.udp, [d]), daemon=True).start()
    broadcast = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    broadcast.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    broadcast.setsockopt(socket.SOL_SOCKET, socket.SO_BROADCAST, 1)
    broadcast.bind(("255.255.255.255", DISCOVERY_PORT))
    threading.Thread(target=serve, args=(broadcast, [d for d in devices if d.conf.get("broadcast", True)]), daemon=True).start()


def main():
    config = json.load(open(sys.argv[1]))
    devices = [Device(c) for c in config["devices"]]
    context = certificate(tempfile.mkdtemp())
    for d in devices:
        server = ThreadingHTTPServer((d.ip, 443), Handler)
        server.daemon_threads = True
        server.socket = context.wrap_socket(server.socket, server_side=True)
        server.device = d
        threading.Thread(target=server.serve_forever, daemon=True).start()
    discovery(devices)
    control = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), Control)
    control.devices = {d.ip: d for d in devices}
    print("ready", flush=True)
    control.serve_forever()


if __name__ == "__main__":
    main()
