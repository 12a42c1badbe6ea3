#!/usr/bin/env python3
"""Stand-in for the internet: the catalogue server zenbetix.com and the vendors' download servers.
An HTTP proxy on 127.0.0.1 that answers CONNECT for those hosts with its own TLS server (certificate
tls.crt/tls.key from stubs/run). It serves the catalogue from stubs/catalog.json, with sizeBytes taken from the
signed installers that stubs/run left in DIR/files, and each installer at its catalogue URL. The redirector hosts
send a known link on to download.microsoft.com, an unknown one to www.microsoft.com, as the real ones do; any
other request gets 404. Bodies go out at about 4 MB/s so progress and cancel can be seen.
Usage: servers.py DIR (writes the port it listens on to DIR/port)."""
import http.server, json, os, ssl, sys, time, urllib.parse

DIR = sys.argv[1]
REDIRECTORS = {"aka.ms", "go.microsoft.com"}
catalog = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "catalog.json"), encoding="utf-8"))
files = {}
for app in catalog["apps"]:
    url = urllib.parse.urlsplit(app["url"])
    host = "download.microsoft.com" if url.hostname in REDIRECTORS else url.hostname
    files[(host, url.path)] = os.path.join(DIR, "files", app["fileName"])
    app["sizeBytes"] = os.path.getsize(files[(host, url.path)])
body = json.dumps(catalog, ensure_ascii=False).encode()
tls = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
tls.load_cert_chain(os.path.join(DIR, "tls.crt"), os.path.join(DIR, "tls.key"))

class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    host = None

    def do_CONNECT(self):
        self.send_response(200); self.end_headers()
        self.host = self.path.rsplit(":", 1)[0].lower()
        self.connection = tls.wrap_socket(self.connection, server_side=True)
        self.rfile, self.wfile = self.connection.makefile("rb"), self.connection.makefile("wb", 0)

    def do_GET(self):
        path = urllib.parse.urlsplit(self.path).path
        if self.host in REDIRECTORS:
            target = "https://download.microsoft.com" + path if ("download.microsoft.com", path) in files else "https://www.microsoft.com/"
            return self.answer(302, b"", location=target)
        if (self.host, path) == ("zenbetix.com", "/downloads/common-software.json"):
            return self.answer(200, body, "application/json; charset=utf-8")
        if (self.host, path) not in files:
            return self.answer(404, b"")
        with open(files[(self.host, path)], "rb") as f:
            data = f.read()
        self.answer(200, b"", "application/octet-stream", len(data))
        try:
            for i in range(0, len(data), 65536):
                self.wfile.write(data[i:i + 65536]); time.sleep(0.016)
        except OSError:  # the client cancelled
            self.close_connection = True

    def answer(self, code, data, kind="text/plain", length=None, location=None):
        self.send_response(code)
        self.send_header("Content-Type", kind); self.send_header("Content-Length", str(len(data) if length is None else length))
        if location: self.send_header("Location", location)
        self.end_headers(); self.wfile.write(data)

    def log_message(self, *args): pass

server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Handler)
with open(os.path.join(DIR, "port"), "w") as f:
    f.write(str(server.server_address[1]))
server.serve_forever()
