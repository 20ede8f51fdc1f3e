#!/usr/bin/env python3
"""Stand-in for a source server: serves a folder on 127.0.0.1 behind the terms page that SymSync accepts.

python3 stubs/source_server.py <folder> [port]

Prints its base URL once it listens. A GET of /<path> without Accept=<id> answers the terms page
(UTF-16LE, holding IDYES:Accept:Accept=<id>); with it, the bytes of <folder>/<path>, or 404;
Accept= with another id answers 403.
"""
import os
import sys
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

ROOT = os.path.realpath(sys.argv[1])
ID = uuid.uuid4().hex


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        accept = parse_qs(url.query, keep_blank_values=True).get("Accept")
        path = os.path.realpath(os.path.join(ROOT, unquote(url.path).lstrip("/")))
        if accept is None:
            self.reply(200, ("Source server terms of use. IDYES:Accept:Accept=%s" % ID).encode("utf-16-le"))
        elif accept != [ID]:
            self.reply(403, b"")
        elif os.path.commonpath([ROOT, path]) != ROOT or not os.path.isfile(path):
            self.reply(404, b"")
        else:
            with open(path, "rb") as f:
                self.reply(200, f.read())

    def reply(self, status, body):
        self.send_response(status)
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(body)


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
print("http://127.0.0.1:%d/" % server.server_port, flush=True)
server.serve_forever()
