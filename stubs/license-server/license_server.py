#!/usr/bin/env python3
"""Stand-in for the BrasaZo licence server, which cannot be had here.

It refuses every request: any method and path gets 403 with a JSON error, so no key is ever
accepted. The viewer reaches it through BRASAZO_LICENSE_SERVER, for example
http://127.0.0.1:8765. Start: python3 license_server.py [port]  (port 0 picks a free one; the
address is printed on the first line).
"""
import http.server
import json
import sys


class Refuse(http.server.BaseHTTPRequestHandler):
    def refuse(self):
        length = int(self.headers.get("Content-Length") or 0)
        self.rfile.read(length)
        body = json.dumps({"error": "This license server stand-in refuses every request."}).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = do_PUT = do_DELETE = refuse

    def log_message(self, format, *args):
        sys.stderr.write("license stand-in: " + format % args + "\n")


server = http.server.HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Refuse)
print("http://127.0.0.1:%d" % server.server_address[1], flush=True)
server.serve_forever()
