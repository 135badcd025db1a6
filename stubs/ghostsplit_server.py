#!/usr/bin/env python3
"""Stand-in for GhostSplit's update server and trial server, which cannot be reached here.

    python3 stubs/ghostsplit_server.py FOLDER [PORT] [CERT.pem]

Listens on 127.0.0.1 (port 8075 unless told otherwise). GhostSplit reaches it as its HTTP
proxy (started with http_proxy=http://127.0.0.1:8075), so requests arrive with their full URL.
- HTTPS (CONNECT through the proxy) ends here, in TLS with CERT.pem (certificate and key), made for
  updates.example and trusted by GhostSplit. Files are served over HTTPS only, as the update server does.
- GET serves FOLDER's files by the URL's path: .../ghostsplit/update.txt is FOLDER/ghostsplit/update.txt.
- POST to .../trial.php stands in for a licence server, so it always refuses with an Error= line.
"""
import os
import ssl
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

FOLDER = sys.argv[1] if len(sys.argv) > 1 else "."
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 8075
CERT = sys.argv[3] if len(sys.argv) > 3 else None


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, content_type="text/plain; charset=utf-8"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_CONNECT(self):
        if not CERT:
            self.answer(501, b"No certificate given: HTTPS is not served\n")
            return
        self.send_response(200)
        self.end_headers()
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(CERT)
        self.connection = context.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.close_connection = False

    def do_GET(self):
        if not isinstance(self.connection, ssl.SSLSocket):
            self.answer(403, b"Files are served over HTTPS only\n")
            return
        parts = [p for p in urlsplit(self.path).path.split("/") if p not in ("", ".", "..")]
        path = os.path.join(FOLDER, *parts)
        if not os.path.isfile(path):
            self.answer(404, b"Not found\n")
            return
        with open(path, "rb") as f:
            self.answer(200, f.read(), "application/octet-stream")

    def do_POST(self):
        if not urlsplit(self.path).path.endswith("/trial.php"):
            self.answer(404, b"Not found\n")
            return
        form = parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8"))
        name, uuid = form.get("name", [""])[0], form.get("uuid", [""])[0]
        missing = [field for field, value in (("name", name), ("uuid", uuid)) if not value]
        if missing:
            reason = "Missing field: " + ", ".join(missing)
        else:
            reason = "Trial refused for %s (UUID %s): this stand-in for the licence server issues no licences." % (name, uuid)
        self.answer(200, ("Error=" + reason + "\n").encode("utf-8"))


if __name__ == "__main__":
    print("GhostSplit server stand-in on 127.0.0.1:%d serving %s" % (PORT, os.path.abspath(FOLDER)), flush=True)
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
