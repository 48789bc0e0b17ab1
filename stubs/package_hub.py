#!/usr/bin/env python3
"""Stand-in for the CalbeTor package hub (the HTTP package store), for trying and testing the
service's RestRemoteService here: the real hub is a server that cannot be had.

Serves a folder of name_version.zip files (the folder store's naming) on 127.0.0.1:
  GET <base>                             -> [{"Name": name, "Versions": [version, ...]}, ...]
  GET <base>/download/<name>/<version>   -> the zip
Anything else, or a package the folder does not hold at the time of the request, is 404.

    python3 stubs/package_hub.py FOLDER PORT [BASE_PATH]
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlparse


def packages(folder):
    found = {}
    for entry in sorted(os.listdir(folder)):
        stem, ext = os.path.splitext(entry)
        parts = stem.split("_")
        if ext == ".zip" and len(parts) == 2:
            found.setdefault(parts[0], []).append(parts[1])
    return [{"Name": name, "Versions": versions} for name, versions in found.items()]


def handler(folder, base):
    class Hub(BaseHTTPRequestHandler):
        def do_GET(self):
            path = unquote(urlparse(self.path).path).rstrip("/")
            if path == base:
                return self.answer(json.dumps(packages(folder)).encode(), "application/json")
            rest = path[len(base):].split("/") if path.startswith(base + "/download/") else []
            if len(rest) == 4:
                file = os.path.join(folder, f"{rest[2]}_{rest[3]}.zip")
                if "/" not in rest[2] + rest[3] and os.path.isfile(file):
                    with open(file, "rb") as f:
                        return self.answer(f.read(), "application/zip")
            self.send_error(404)

        def answer(self, body, content_type):
            self.send_response(200)
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    return Hub


def main():
    folder, port = sys.argv[1], int(sys.argv[2])
    base = "/" + sys.argv[3].strip("/") if len(sys.argv) > 3 and sys.argv[3].strip("/") else ""
    server = ThreadingHTTPServer(("127.0.0.1", port), handler(folder, base))
    print(f"package hub on http://127.0.0.1:{port}{base} serving {folder}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
