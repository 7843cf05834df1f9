#!/usr/bin/env python3
"""Stand-in for the game's site and download storage (game-site.example, storage.example).

The launcher reaches it as its proxy (http_proxy=http://127.0.0.1:PORT): each CONNECT is answered,
then the connection speaks TLS with a throwaway certificate, and GET and HEAD are served from a
folder by the request path (/news.json, /download/NAME), with byte ranges.

    python3 stubs/site.py PORT FOLDER CERT.pem KEY.pem
"""
import http.server
import os
import re
import ssl
import sys
import urllib.parse


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        self.send_response(200, "Connection established")
        self.end_headers()
        self.close_connection = True
        try:
            tls = self.server.tls.wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError) as error:
            self.log_message("TLS failed: %s", error)
            return
        Handler(tls, self.client_address, self.server)

    def do_HEAD(self):
        self.serve(False)

    def do_GET(self):
        self.serve(True)

    def serve(self, body):
        folder = self.server.folder
        relative = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path).lstrip("/")
        path = os.path.realpath(os.path.join(folder, relative))
        if not path.startswith(folder + os.sep) or not os.path.isfile(path):
            return self.answer(404, b"not found\n", body)
        size = os.path.getsize(path)
        first, last, status = 0, size - 1, 200
        wanted = self.headers.get("Range")
        if wanted:
            match = re.fullmatch(r"bytes=(\d+)-(\d*)", wanted.strip())
            first = int(match.group(1)) if match else size
            last = min(int(match.group(2)), size - 1) if match and match.group(2) else size - 1
            if first >= size or last < first:
                return self.answer(416, b"", body, {"Content-Range": "bytes */%d" % size})
            status = 206
        with open(path, "rb") as source:
            source.seek(first)
            data = source.read(last - first + 1)
        extra = {"Content-Range": "bytes %d-%d/%d" % (first, last, size)} if status == 206 else {}
        self.answer(status, data, body, extra)

    def answer(self, status, data, body, extra=None):
        self.send_response(status)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Accept-Ranges", "bytes")
        for name, value in (extra or {}).items():
            self.send_header(name, value)
        self.end_headers()
        if body:
            self.wfile.write(data)


def main():
    port, folder, cert, key = sys.argv[1:5]
    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(port)), Handler)
    server.folder = os.path.realpath(folder)
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(cert, key)
    server.daemon_threads = True
    server.serve_forever()


if __name__ == "__main__":
    main()
