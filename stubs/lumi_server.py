"""Stand-in for the Lumi server on the user's main PC, which LumiLink talks to.
Local side: HTTP on 127.0.0.1 (port in the launch file), POST /local/agent for the main PC's own agent.
Public side: HTTPS on 127.0.0.1:443 (https://localhost/), POST /api/pair, /api/agent, /api/disconnect.
Standard input: the line "code" prints a new pairing code; any other line is a notification for every device."""
import argparse, json, os, secrets, ssl, subprocess, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

args = argparse.ArgumentParser()
args.add_argument("--launch", required=True)
args.add_argument("--alert", choices=["voice", "sound"])
args = args.parse_args()
secret = secrets.token_urlsafe(24)
devices = {secret: {"name": "메인 PC", "pending": {}}}  # token -> device; the main PC's under the local secret
codes = {}  # pairing code -> expiry
lock = threading.Lock()
next_id = 0


def say(*words):
    print(*words, flush=True)


def new_code():
    code = "".join(secrets.choice("ABCDEFGHJKLMNPQRSTUVWXYZ23456789") for _ in range(8))
    codes[code] = time.time() + 600
    say("code", code)


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *a):
        pass

    def answer(self, status, **fields):
        data = json.dumps({"ok": True, **fields}).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        token = self.headers.get("Authorization", "").removeprefix("Bearer ")
        with lock:
            if self.path == "/api/pair" and not self.server.local:
                return self.pair(body)
            local = self.path == "/local/agent" and self.server.local
            public = self.path in ("/api/agent", "/api/disconnect") and not self.server.local
            device = devices.get(token)
            if not device or not (local and token == secret or public and token != secret):
                return self.answer(401, ok=False)
            name = device["name"]
            if self.path == "/api/disconnect":
                del devices[token]
                say("disconnected", name)
                return self.answer(200)
            if "seq" in body:
                say("heartbeat", name, *(f"{k}={body[k]}" for k in ("seq", "first", "idle", "has_input", "locked")))
                events = [{"id": i, "body": text} for i, text in sorted(device["pending"].items())]
                return self.answer(200, events=events, **({args.alert: True} if args.alert else {}))
            if body.get("type") == "receipt":
                for i in body.get("ids", []):
                    device["pending"].pop(i, None)
                say("receipt", name, *body.get("ids", []))
                return self.answer(200)
            if body.get("type") == "open":
                say("open", name)
                return self.answer(200, url="https://localhost/assistant")
            self.answer(400, ok=False)

    def pair(self, body):
        expiry = codes.pop(body.get("code"), 0)
        if expiry < time.time():
            return self.answer(403, ok=False)
        name = str(body.get("name", "")).strip()
        if not name:
            codes[body["code"]] = expiry  # not used yet
            return self.answer(200, ok=False, msg="이 PC 이름을 입력하세요.")
        token = secrets.token_urlsafe(24)
        devices[token] = {"name": name, "pending": {}}
        say("paired", name)
        self.answer(200, token=token)


def serve(port, local):
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    server.local = local
    if not local:
        here = os.path.dirname(os.path.abspath(__file__))
        cert, key = os.path.join(here, "localhost.pem"), os.path.join(here, "localhost.key")
        if not os.path.exists(cert):
            subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj", "/CN=localhost",
                            "-addext", "subjectAltName=DNS:localhost", "-keyout", key, "-out", cert], check=True, capture_output=True)
        subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True)
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(cert, key)
        server.socket = context.wrap_socket(server.socket, server_side=True)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    return server.server_address[1]


with open(args.launch, "w") as f:
    json.dump({"admin_port": serve(0, True), "local_secret": secret}, f)
serve(443, False)
new_code()
for line in sys.stdin:
    line = line.strip()
    with lock:
        if line == "code":
            new_code()
        elif line:
            next_id += 1
            for device in devices.values():
                device["pending"][next_id] = line
            say("notification", next_id)
