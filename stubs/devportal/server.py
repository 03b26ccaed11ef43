"""Stand-in for the Dravilio release server (devportal.example), its download server
(downloads.devportal.example) and the private download server (private-downloads.gamestudio.example:18782).

It serves only what the launcher calls, on 127.0.0.1, and computes every answer from its own files:
the archives are built at start from stubs/unreal/UE_5.7.4 and the fixture folders beside this file.
Settings: DRAVILIO_STUB_PASSWORD (default dravilio-dev), DRAVILIO_STUB_PRIVATE=off (private server down),
DRAVILIO_STUB_RATE (bytes per second per download; unlimited when unset).
Usage: server.py WORK_FOLDER (holding server.crt/key and private.crt/key, made by ./start).
"""
import hashlib, http.server, json, os, re, secrets, ssl, sys, threading, time, urllib.parse, zipfile
from pathlib import Path

HERE = Path(__file__).resolve().parent
WORK = Path(sys.argv[1])
PASSWORD = os.environ.get("DRAVILIO_STUB_PASSWORD", "dravilio-dev")
RATE = int(os.environ.get("DRAVILIO_STUB_RATE") or 0)
PRIVATE = os.environ.get("DRAVILIO_STUB_PRIVATE", "on") != "off"
ORIGIN = "https://private-downloads.gamestudio.example:18782"
sessions = set()


def sha256(path):
    digest = hashlib.sha256()
    with open(path, "rb") as file:
        for block in iter(lambda: file.read(1 << 20), b""):
            digest.update(block)
    return digest.hexdigest()


def pack(name, entries):
    """Writes WORK/archives/name from (archive path, file) pairs and describes it as the launcher expects."""
    path = WORK / "archives" / name
    path.parent.mkdir(parents=True, exist_ok=True)
    with zipfile.ZipFile(path, "w", zipfile.ZIP_DEFLATED) as archive:
        for entry, file in entries:
            if isinstance(file, bytes):
                archive.writestr(entry, file)
            else:
                archive.write(file, entry)
    with zipfile.ZipFile(path) as archive:
        source = sum(info.file_size for info in archive.infolist())
    return {"archive": name, "sha256": sha256(path), "bytes": path.stat().st_size, "source_bytes": source,
            "created_utc": time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime())}


def tree(folder, prefix):
    return [(prefix + p.relative_to(folder).as_posix(), p) for p in sorted(folder.rglob("*")) if p.is_file()]


def build():
    engine = HERE.parent / "unreal" / "UE_5.7.4"
    releases = {"engine": pack("UnrealEngine-5.7.4-Windows.zip", tree(engine, "UE_5.7.4/"))}
    workspace = HERE / "workspace" / "Dravilio"
    update = json.loads((HERE / "update" / "UPDATE-MANIFEST.json").read_text())
    final = [(name, path) for name, path in tree(workspace, "") if name not in update["removed"]]
    files = [{"path": name, "bytes": path.stat().st_size, "sha256": sha256(path)} for name, path in final]
    manifest = json.dumps({"files": files}, indent=1).encode()
    releases["workspace"] = pack("Dravilio-workspace.zip", tree(workspace, "Dravilio/"))
    releases["update"] = pack("Dravilio-update.zip", tree(HERE / "update", "") + [("Dravilio/TRANSFER-MANIFEST.json", manifest)])
    return releases


def network():
    pin = hashlib.sha256(ssl.PEM_cert_to_DER_cert((WORK / "private.crt").read_text())).hexdigest()
    installer = (WORK / "Cloudflare-One-stand-in.msi")
    installer.write_bytes(b"Stand-in Cloudflare installer; never the reviewed one.\n")
    return {"enabled": True, "origin": ORIGIN, "certificate_sha256": pin, "team_name": "sampleteam",
            "warp_msi_url": "https://downloads.cloudflareclient.com/v1/download/windows/stand-in",
            "warp_msi_sha256": sha256(installer), "warp_msi_bytes": installer.stat().st_size, "automatic_enrollment": True}


RELEASES = build()
NETWORK = network()
for kind, release in RELEASES.items():
    folder = "engine-download" if kind == "engine" else "download"
    release.update(url=f"https://downloads.devportal.example/{folder}/{release['archive']}", network=NETWORK)
RELEASES["engine"].update(engine_version="5.7.4", archive_root="UE_5.7.4")
ARCHIVES = {f"/{'engine-download' if k == 'engine' else 'download'}/{r['archive']}": r for k, r in RELEASES.items()}


class Handler(http.server.BaseHTTPRequestHandler):
    private = False

    def log_message(self, form, *args):
        sys.stderr.write(("private " if self.private else "") + form % args + "\n")

    def answer(self, status, body=b"", kind="application/json", headers=()):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode()

    def signed_in(self):
        cookie = self.headers.get("Cookie") or ""
        return any(part.strip().startswith("session=") and part.strip()[8:] in sessions for part in cookie.split(";"))

    def do_HEAD(self):
        if self.private and self.path == "/health":
            return self.answer(200, kind="text/plain")
        self.archive()

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        if not self.private and url.path == "/development/":
            form = urllib.parse.parse_qs(url.query).get("format", [""])[0]
            if form == "size":
                return self.json({"engine_bytes": RELEASES["engine"]["bytes"],
                                  "workspace_bytes": RELEASES["workspace"]["bytes"] + RELEASES["update"]["bytes"]})
            if not self.signed_in():
                return self.answer(401, b'{"error": "sign in"}')
            if form == "launcher":
                return self.json({"engine_version": "5.7.4", "workspace": RELEASES["workspace"], "update": RELEASES["update"]})
            if form == "engine":
                return self.json(RELEASES["engine"])
            if form == "network":
                return self.json(NETWORK)
            if form == "enrollment":
                return self.json({"team_name": "sampleteam", "auth_client_id": secrets.token_hex(16) + ".access",
                                  "auth_client_secret": secrets.token_urlsafe(32), "expires_utc": int(time.time()) + 3600})
            return self.answer(404, b'{"error": "unknown format"}')
        self.archive()

    def do_POST(self):
        if self.private:
            return self.answer(404)
        if self.path == "/development/":
            if urllib.parse.parse_qs(self.body()).get("password", [""])[0] != PASSWORD:
                return self.answer(401, b'{"error": "wrong password"}')
            session = secrets.token_hex(16)
            sessions.add(session)
            return self.json({"signed_in": True}, [("Set-Cookie", f"session={session}; Path=/; Secure; HttpOnly")])
        if self.path == "/api/v1/enroll":
            try:
                request = json.loads(self.body())
            except ValueError:
                return self.answer(400, b'{"error": "invalid request"}')
            if request.get("password") != PASSWORD:
                return self.answer(401, b'{"error": "wrong password"}')
            return self.json({"token": secrets.token_hex(32)})
        self.answer(404)

    def json(self, value, headers=()):
        self.answer(200, json.dumps(value).encode(), headers=headers)

    def archive(self):
        release = ARCHIVES.get(urllib.parse.urlsplit(self.path).path)
        if release is None:
            return self.answer(404, b"not found", "text/plain")
        path, size = WORK / "archives" / release["archive"], release["bytes"]
        start, end, status = 0, size - 1, 200
        match = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range") or "")
        if match:
            start, end, status = int(match[1]), min(int(match[2] or size - 1), size - 1), 206
            if start > end:
                return self.answer(416, headers=[("Content-Range", f"bytes */{size}")])
        self.send_response(status)
        self.send_header("Content-Type", "application/zip")
        self.send_header("Content-Length", str(end - start + 1))
        self.send_header("Accept-Ranges", "bytes")
        if self.private:
            self.send_header("X-Dravilio-SHA256", release["sha256"])
        if status == 206:
            self.send_header("Content-Range", f"bytes {start}-{end}/{size}")
        self.end_headers()
        if self.command == "HEAD":
            return
        block = max(1, min(65536, RATE // 10)) if RATE else 65536
        with open(path, "rb") as file:
            file.seek(start)
            left = end - start + 1
            try:
                while left > 0:
                    data = file.read(min(block, left))
                    self.wfile.write(data)
                    left -= len(data)
                    if RATE:
                        time.sleep(len(data) / RATE)
            except (BrokenPipeError, ConnectionResetError, ssl.SSLError):
                pass  # the launcher paused or stopped this part


class PrivateHandler(Handler):
    private = True


def serve(handler, port, certificate, key):
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(WORK / certificate, WORK / key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.daemon_threads = True
    threading.Thread(target=server.serve_forever, daemon=True).start()


if PRIVATE:
    serve(PrivateHandler, 18782, "private.crt", "private.key")
serve(Handler, 443, "server.crt", "server.key")
print("Dravilio stand-in servers ready", flush=True)
threading.Event().wait()
