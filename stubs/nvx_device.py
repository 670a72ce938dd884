#!/usr/bin/env python3
"""NVX device stand-in for the tests: serves one or more devices, each on its own loopback address.

Each device keeps a JSON tree rooted at "Device" (seeded by the test) and changes it only with what
the program sends, carrying out what a device acts on (see commands): HTTPS on <ip>:443 (login on
/userlogin.html, GET /Device[/Section], JSON and multipart writes, /Device/Longpoll held until a
change), and the UDP discovery reply on 41794.
A plain-HTTP control port on 127.0.0.1 lets a test read a device's state back or make a change on
the device's side: GET /state/<ip>, POST /state/<ip> with {"Device": {...}}. The SSH console on
<ip>:22 comes from nvx_ssh.py and acts on the same state.

Usage: nvx_device.py CONFIG.json CONTROL_PORT. CONFIG: {"devices": [{"ip", "model", "firmware",
"hostname", "tsid", "mac", "username", "password", "new", "broadcast", "tree": {...}, "files": {path: text}}]}
"""
import base64, copy, json, os, re, secrets, socket, ssl, subprocess, sys, tempfile, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlparse

DISCOVERY_PORT = 41794
# What an output port's HdcpSupport puts on the input port: the input's HdcpReceiverCapability, in the
# AudioVideoInputOutput layout and in the AvioV2 layout's text.
HDCP_CAPABILITY = {"Hdcp1x": ("HDCP14", "HDCP 1.4 Support"), "Hdcp2x": ("HDCP22", "HDCP 2.x Support"), "Auto": ("Auto", "Auto")}
# A client that drops a held long-poll is no error worth a trace.
ThreadingHTTPServer.handle_error = lambda self, request, address: None


def merge(target, change):
    """Merges change into target: objects key by key, a list of objects item by item; any other
    value, list or empty object replaces what was there."""
    for key, value in change.items():
        if isinstance(target, list):
            key = int(key)
            target.extend({} for _ in range(key + 1 - len(target)))
        current = target[key] if isinstance(target, list) else target.get(key)
        if isinstance(value, dict) and value and isinstance(current, (dict, list)):
            merge(current, value)
        elif isinstance(value, list) and isinstance(current, list) and all(isinstance(v, dict) for v in value):
            merge(current, dict(enumerate(value)))
        else:
            target[key] = copy.deepcopy(value)


def commands(d, change, uploads):
    """Carries out the writes a device acts on rather than stores: what they remove goes from the
    tree, and the returned report tells of it the way a device does, with an empty entry; what they
    request is added to the change as the status the device then reports; a reboot ends the sessions."""
    report = {}
    table = change.pop("IpTable", {})
    entries = d.tree.setdefault("IpTable", {}).setdefault("Entries", [])
    for e in table.pop("RemoveEntries", []):
        entries[:] = [x for x in entries if not (x.get("IpId", "").lower() == e.get("IpId", "").lower() and x.get("Address") == e.get("Address"))]
    for e in table.pop("AddEntries", []):
        entries.append(dict(e, Status="OFFLINE"))
    if table:
        change["IpTable"] = table
    if change.get("XioSubscription", {}).pop("ClearSubscriptions", False):
        d.tree.setdefault("XioSubscription", {})["Subscriptions"] = {}
        report["XioSubscription"] = {"Subscriptions": {}}
    for name in change.get("AudioVideoInputOutput", {}).get("EdidMgmnt", {}).pop("RemoveEdids", []):
        d.tree.get("EdidMgmnt", {}).get("CustomEdidList", {}).pop(name, None)
        report.setdefault("EdidMgmnt", {}).setdefault("CustomEdidList", {})[name] = {}
    change.get("EdidMgmnt", {}).pop("UploadFile", None)
    for name, (filename, content) in uploads.items():
        if name == "UploadEdid":
            named = re.search(rb'name="([^"]*)"', content)
            edid = named.group(1).decode() if named else filename
            change.setdefault("EdidMgmnt", {}).setdefault("CustomEdidList", {})[edid] = {"Name": edid}
    specific = change.get("DeviceSpecific", {})
    if "VideoSource" in specific:
        specific["ActiveVideoSource"] = specific["VideoSource"]
    for direction in ("NaxTx", "NaxRx"):
        for stream in change.get("NaxAudio", {}).get(direction, {}).get(direction + "Streams", {}).values():
            if "NetworkAddressRequested" in stream:
                stream["NetworkAddressStatus"] = stream["NetworkAddressRequested"]
    for index, port in enumerate(change.get("Usb", {}).get("UsbPorts", [])):
        if "RemoteDeviceId" in port:
            layer = (d.tree.get("Usb", {}).get("UsbPorts", [])[index:index + 1] or [{}])[0].get("Transport", "Layer2")
            port["UsbPairing"] = {layer: {"RemoteDevices": {"Id1": port["RemoteDeviceId"]}}}
    av = change.get("AudioVideoInputOutput", {})
    if isinstance(av.get("Outputs"), dict):
        # An output port's EDID and HDCP choice is carried out on the input port of that number, and on
        # input <port + 1> of the AvioV2 layout where the device has it.
        d.tree.setdefault("AudioVideoInputOutput", {}).setdefault("Inputs", [])
        for port, state in av.pop("Outputs").get("0", {}).get("OutputPorts", {}).items():
            state, applied, avio = state.get("State", {}), {}, {}
            if "EdidPreferredTimingString" in state:
                applied["Edid"] = {"CurrentEdid": state["EdidPreferredTimingString"]}
                avio["CurrentEdid"] = state["EdidPreferredTimingString"]
            if "HdcpSupport" in state.get("HdmiOutput", {}):
                capability, text = HDCP_CAPABILITY[state["HdmiOutput"]["HdcpSupport"]]
                applied["Hdmi"] = {"HdcpReceiverCapability": capability}
                avio["Digital"] = {"HdcpReceiverCapability": text}
            av["Inputs"] = [{} for _ in range(int(port))] + [{"Ports": [applied]}]
            if "AvioV2" in d.tree:
                change.setdefault("AvioV2", {}).setdefault("Inputs", {})[f"Input{int(port) + 1}"] = {"InputInfo": {"Ports": {"Port1": avio}}}
    for slot, image in change.get("ImageMgmnt", {}).get("LocalImages", {}).items():
        if "DeleteFile" in image:
            d.tree.get("ImageMgmnt", {}).get("LocalImages", {}).pop(slot, None)
            image.clear()
            report.setdefault("ImageMgmnt", {}).setdefault("LocalImages", {})[slot] = {}
        elif "UploadFile" in image:
            change["ImageMgmnt"]["LocalImages"][slot] = {"Name": image["UploadFile"], "Path": "/" + image["UploadFile"]}
    for name, store in change.get("CertificateStore", {}).items():
        removed = store.pop("RemoveCertificate", None) if isinstance(store, dict) else None
        certs = d.tree.get("CertificateStore", {}).get(name, {}).get("Certificates", {})
        for key in [k for k, c in certs.items() if removed and c.get("Name") == removed.get("Name") and c.get("Uuid") == removed.get("Uuid")]:
            del certs[key]
    for name, user in change.get("Users", {}).get("User", {}).items():
        if name == d.conf.get("username", "admin") and "Password" in user:
            d.conf["password"] = user.pop("Password")
    igmp = change.get("XioDiscovery", {}).get("EnableIgmpQuery")
    if igmp:
        change.setdefault("Ethernet", {})["IgmpVersion"] = igmp
    rebooting = [operation for operation in ("Reboot", "Restore") if change.get("DeviceOperations", {}).get(operation)]
    if change.get("DeviceReset", {}).get("RebootAppliance") or igmp:
        rebooting.append("Reboot")
    d.operations += rebooting
    if rebooting:
        d.sessions.clear()
    return report


def play(d, command):
    """Carries out an appCommand whose cmd starts every receive or transmit stream."""
    cmd = command.get("appCommand", {}).get("parameter", {}).get("cmd", "")
    change = {}
    for section, verb in (("StreamReceive", "/receivers/play "), ("StreamTransmit", "/transmitters/play ")):
        if verb in cmd:
            change[section] = {"Streams": [{"Status": "Stream Started"} for _ in d.tree.get(section, {}).get("Streams", [])]}
    return change


def certificate_fields(content, password):
    """The subject's common name and the dates of a certificate (PEM, DER, or PKCS#12 with its
    password), read by openssl; None for bytes that hold no certificate."""
    for read in (["x509", "-inform", "PEM"], ["x509", "-inform", "DER"], ["pkcs12", "-nokeys", "-passin", "pass:" + password]):
        pem = subprocess.run(["openssl"] + read, input=content, capture_output=True).stdout
        out = subprocess.run(["openssl", "x509", "-noout", "-subject", "-startdate", "-enddate", "-nameopt", "RFC2253"],
                             input=pem, capture_output=True)
        if out.returncode == 0:
            fields = dict(line.split("=", 1) for line in out.stdout.decode().splitlines())
            name = re.search(r"CN=([^,]*)", fields["subject"])
            return (name.group(1) if name else fields["subject"], " ".join(fields["notBefore"].split()[:4]),
                    " ".join(fields["notAfter"].split()[:4]))
    return None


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


def prune(change):
    """Drops the objects that commands emptied."""
    for key in [k for k, v in change.items() if isinstance(v, dict) and not prune(v)]:
        del change[key]
    return change


def nest(segments, value):
    for segment in reversed(segments):
        value = {segment: value}
    return value


class Device:
    def __init__(self, conf):
        self.conf = conf
        self.ip = conf["ip"]
        self.tree = conf.get("tree", {})
        self.files = {path: text.encode() for path, text in conf.get("files", {}).items()}
        self.sessions = {}
        self.logins = 0
        self.new = conf.get("new", False)
        self.changes = threading.Condition()
        self.version = 0
        self.last_change = {}
        self.requests = []
        self.operations = []
        self.joins = {}

    def change(self, device_change):
        with self.changes:
            merge(self.tree, device_change)
            self.version += 1
            self.last_change = device_change
            self.changes.notify_all()

    def discovery_reply(self):
        c = self.conf
        description = f"{c['model']} [v{c['firmware']} ({self.tree.get('DeviceInfo', {}).get('BuildDate', '')}), #{c.get('tsid', '0A1B2C3D')}]"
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
        """Deletes the custom EDID named in .../Edid/<name> (firmware below 5) from the list it is reported
        in, and reports it gone with an empty entry."""
        if not self.session():
            return self.reply(401, {"Error": "Unauthorized"})
        segments = self.segments()
        name = segments[-1] if segments[-2:-1] == ["Edid"] else None
        removed = self.device.tree.get("EdidMgmnt", {}).get("CustomEdidList", {}).pop(name, None)
        report = {"EdidMgmnt": {"CustomEdidList": {name: {}}}} if removed is not None else {}
        self.device.change({})
        self.reply(200 if report else 404, {"Device": report, "Actions": [{"Results": [
            {"Path": "Device." + ".".join(segments[:-1]), "Property": segments[-1], "StatusId": 0 if report else -1}]}]})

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
        d.requests.append({"method": "POST", "path": "/Device/Authentication"})
        accepted = bool(state.get("AdminUsername") and state.get("AdminPassword") and state.get("IsEnabled"))
        if accepted:
            d.conf["username"], d.conf["password"], d.new = state["AdminUsername"], state["AdminPassword"], False
        self.reply(200, {"Device": {}, "Actions": [{"Results": [{"Path": "Device.Authentication.AuthenticationState",
                                                                 "Property": "IsEnabled", "StatusId": "0" if accepted else "-1"}]}]})

    def multipart(self, data):
        boundary = self.headers.get("Content-Type").split("boundary=")[1].strip().strip('"').encode()
        parts = {}
        for chunk in data.split(b"--" + boundary)[1:]:
            if chunk.startswith(b"--"):
                break
            chunk = chunk[2:-2]
            head, _, content = (b"", b"", chunk[2:]) if chunk.startswith(b"\r\n") else chunk.partition(b"\r\n\r\n")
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
        uploads = {}
        if content_type.startswith("multipart/form-data"):
            parts = self.multipart(data)
            payload = parts.pop("RequestPayload", (None, None))[1] or parts.pop("", (None, b"{}"))[1]
            change = json.loads(payload or b"{}")
            for name, (filename, content) in parts.items():
                if filename is not None:
                    uploads[name] = (filename, content)
                    d.files["/" + filename] = content
                    d.files[f"{urlparse(self.path).path}/{name}"] = content
            d.requests[-1]["parts"] = {name: filename or content.decode(errors="replace") for name, (filename, content) in parts.items()}
        else:
            if content_type.startswith("application/json") and self.headers.get("X-CREST-XSRF-TOKEN") != d.sessions[session]:
                return self.reply(403, {"Error": "Bad XSRF token"})
            change = json.loads(data or b"{}")
            if isinstance(change, dict) and "device" in change:
                change = {"Device": play(d, change["device"])}
        segments = self.segments()
        if segments and segments[-1] == "AddCertificate":
            return self.add_certificate(segments[1], parts)
        if change and segments:
            # A body that repeats the last part of the address ({"IsEnabled": ...} sent to .../IsEnabled)
            # applies at the level above it.
            if isinstance(change, dict) and len(change) == 1 and next(iter(change)) in segments:
                segments = segments[:len(segments) - 1 - segments[::-1].index(next(iter(change)))]
            change = {"Device": nest(segments, change)}
        device_change = change.get("Device", {}) if isinstance(change, dict) else {}
        asked = copy.deepcopy(device_change)
        report = commands(d, device_change, uploads)
        d.change(prune(device_change))
        merge(report, device_change)
        self.reply(200, {"Device": report, "Actions": [{"Results": results(asked)}]})

    def add_certificate(self, store, parts):
        d = self.device
        fields = certificate_fields(parts.get("Name", (None, b""))[1], parts.get("Password", (None, b""))[1].decode())
        accepted = fields is not None
        change = {}
        if accepted:
            certs = d.tree.get("CertificateStore", {}).get(store, {}).get("Certificates", {})
            change = {"CertificateStore": {store: {"Certificates": {str(len(certs) + 1): {
                "Name": fields[0], "StartDate": fields[1], "Expiration": fields[2], "Uuid": secrets.token_hex(8)}}}}}
            d.change(change)
        self.reply(200, {"Device": change, "Actions": [{"Results": [{"Path": "Device.CertificateStore.AddCertificate", "Property": store,
                                                                     "StatusId": 0 if accepted else -1}]}]})


class Control(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def do_GET(self):
        d = self.server.devices[self.path.split("/")[2]]
        body = json.dumps({"Device": d.tree, "files": {k: base64.b64encode(v).decode() for k, v in d.files.items()},
                           "logins": d.logins, "requests": d.requests, "conf": d.conf, "new": d.new, "operations": d.operations}).encode()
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
    sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
    import nvx_ssh
    nvx_ssh.serve(devices)
    control = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), Control)
    control.devices = {d.ip: d for d in devices}
    print("ready", flush=True)
    control.serve_forever()


if __name__ == "__main__":
    main()
