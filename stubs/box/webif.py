#!/usr/bin/python3
"""Stand-in for the box's web interface (OpenWebif), not the real one: only the calls
Bouquetier's WebIf makes, with HTTP basic auth. Replies come from its own state (running
service, standby) and from the box tree it serves; reloads, zaps and power actions are
appended to a log file, one line each.

    webif.py PORT ROOT LOG USER PASSWORD
"""
import base64, html, os, re, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

PORT, ROOT, LOG, USER, PASSWORD = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4], sys.argv[5]
state = {"service": None, "standby": False}
lock = threading.Lock()


def read(path):
    try:
        with open(os.path.join(ROOT, path), encoding="utf-8") as f:
            return f.read()
    except OSError:
        return ""


def service_name(reference):
    """The name of a 1:0:type:sid:tsid:onid:ns reference in the tree's lamedb (/4/)."""
    f = reference.upper().split(":")
    if len(f) < 7:
        return None
    key = tuple(int(x or "0", 16) for x in (f[3], f[6], f[4], f[5]))  # sid, ns, tsid, onid
    lines = read("etc/enigma2/lamedb").split("\n")
    start = lines.index("services") + 1 if "services" in lines else len(lines)
    for i in range(start, len(lines) - 1, 3):
        parts = lines[i].split(":")
        if len(parts) >= 4 and tuple(int(p, 16) for p in parts[:4]) == key:
            return lines[i + 1]
    return None


def xml(tag, **values):
    body = "".join(f"<{k}>{html.escape(str(v))}</{k}>" for k, v in values.items())
    return f'<?xml version="1.0" encoding="UTF-8"?>\n<{tag}>{body}</{tag}>\n'


def record(line):
    with open(LOG, "a", encoding="utf-8") as f:
        f.write(line + "\n")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        expected = "Basic " + base64.b64encode(f"{USER}:{PASSWORD}".encode()).decode()
        if self.headers.get("Authorization") != expected:
            self.send_response(401)
            self.send_header("WWW-Authenticate", 'Basic realm="box"')
            self.end_headers()
            return
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        with lock:
            reply = self.answer(url.path, query)
        if reply is None:
            self.send_error(404)
            return
        data = reply.encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def answer(self, path, query):
        running = state["service"] is not None and not state["standby"]
        if path == "/web/deviceinfo":
            version = dict(re.findall(r"^(\w+)=(.*)$", read("etc/image-version"), re.M))
            return xml("e2deviceinfo", e2devicename=read("etc/hostname").strip() or "N/A",
                       e2distroversion=version.get("distro", "N/A"), e2imageversion=version.get("version", "N/A"))
        if path == "/web/servicelistreload":
            record(f"servicelistreload mode={query.get('mode', '')}")
            return xml("e2simplexmlresult", e2state="True", e2statetext="reloaded")
        if path == "/web/zap":
            name = service_name(query.get("sRef", ""))
            if name is None:
                return xml("e2simplexmlresult", e2state="False", e2statetext="unknown service")
            state["service"] = query["sRef"]
            record(f"zap {state['service']}")
            return xml("e2simplexmlresult", e2state="True", e2statetext=f"Active service is now '{name}'")
        if path == "/web/subservices":
            reference = state["service"] if running else "N/A"
            name = (service_name(reference) or "N/A") if running else "N/A"
            return ("<e2servicelist><e2service>"
                    f"<e2servicereference>{html.escape(reference)}</e2servicereference>"
                    f"<e2servicename>{html.escape(name)}</e2servicename></e2service></e2servicelist>\n")
        if path == "/web/signal":
            if not running:
                return xml("e2frontendstatus", e2snrdb="N/A", e2snr="N/A", e2ber="N/A", e2acg="N/A")
            # A fixed, plausible reception on the running transponder.
            return xml("e2frontendstatus", e2snrdb="12.40 dB", e2snr="78 %", e2ber="0", e2acg="91 %")
        if path == "/web/powerstate":
            new = query.get("newstate", "")
            record(f"powerstate newstate={new}")
            if new == "0":
                state["standby"] = not state["standby"]
            return xml("e2powerstate", e2instandby=str(state["standby"]).lower())
        return None

    def log_message(self, *args):
        pass


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
