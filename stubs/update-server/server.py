#!/usr/bin/env python3
# Stand-in for the update server (https://updates.vendor.example/...), which can't be had here:
# a static HTTPS file server (GET, and HEAD with Content-Length) over one or more folders laid out
# like the server's URLs; a path is served from the first folder that holds it.
# Usage: server.py --port 443 --cert cert.pem --key key.pem FOLDER [FOLDER ...]
import argparse
import http.server
import os
import ssl
import urllib.parse


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=443)
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("folders", nargs="+")
    args = parser.parse_args()
    folders = [os.path.abspath(f) for f in args.folders]

    class Handler(http.server.SimpleHTTPRequestHandler):
        def translate_path(self, path):
            relative = urllib.parse.unquote(urllib.parse.urlsplit(path).path).lstrip("/")
            parts = [p for p in relative.split("/") if p not in ("", ".", "..")]
            candidates = [os.path.join(folder, *parts) for folder in folders]
            return next((c for c in candidates if os.path.exists(c)), candidates[0])

        def list_directory(self, path):
            self.send_error(404, "Not found")
            return None

    server = http.server.ThreadingHTTPServer((args.host, args.port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
