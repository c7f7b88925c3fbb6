#!/usr/bin/env python3
# A stand-in for the textbook server, which can't be had here. It serves 127.0.0.1 only, from the
# files beside it: users.tsv (login id, password), books.tsv (id, name, kyouka, ruby), books/<id>/.
import io, os, secrets, sys, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))
sessions = set()


def rows(name):
    with open(os.path.join(HERE, name), encoding="utf-8") as f:
        return [line.rstrip("\n").split("\t") for line in f if line.strip()]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == "/login":
            if [query.get("id"), query.get("password")] not in rows("users.tsv"):
                return self.reply(403)
            key = secrets.token_hex(16)
            sessions.add(key)
            return self.reply(200, key.encode())
        if query.get("session") not in sessions:
            return self.reply(403)
        if url.path == "/books":
            return self.reply(200, "".join("\t".join(r) + "\n" for r in rows("books.tsv")).encode())
        folder = os.path.join(HERE, "books", url.path[len("/books/"):-len(".zip")])
        if not (url.path.startswith("/books/") and url.path.endswith(".zip") and os.path.isdir(folder)):
            return self.reply(404)
        data = io.BytesIO()
        with zipfile.ZipFile(data, "w") as z:
            for root, _, files in os.walk(folder):
                for name in files:
                    z.write(os.path.join(root, name), os.path.relpath(os.path.join(root, name), folder))
        self.reply(200, data.getvalue())

    def reply(self, code, body=b""):
        self.send_response(code)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8080), Handler).serve_forever()
