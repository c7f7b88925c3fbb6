#!/usr/bin/env python3
# A stand-in for the textbook server, which can't be had here. It serves 127.0.0.1 only, from the
# files beside it: users.tsv (login id, password), books.tsv (id, name, kyouka, ruby), books/<id>/.
import io, os, secrets, sys, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))
sessions = set()


def read(name):
    with open(os.path.join(HERE, name), "rb") as f:
        return f.read()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        folder = os.path.join(HERE, url.path[1:-len(".zip")])
        body, code = b"", 403
        if url.path == "/login":
            if "%s\t%s" % (query.get("id"), query.get("password")) in read("users.tsv").decode().splitlines():
                body, code = secrets.token_hex(16).encode(), 200
                sessions.add(body.decode())
        elif query.get("session") in sessions:
            code = 404
            if url.path == "/books":
                body, code = read("books.tsv"), 200
            elif url.path.startswith("/books/") and url.path.endswith(".zip") and os.path.isdir(folder):
                data = io.BytesIO()
                with zipfile.ZipFile(data, "w") as z:
                    for root, _, files in os.walk(folder):
                        for name in files:
                            z.write(os.path.join(root, name), os.path.relpath(os.path.join(root, name), folder))
                body, code = data.getvalue(), 200
        self.send_response(code)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8080), Handler).serve_forever()
