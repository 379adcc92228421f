#!/usr/bin/env python3
# Stand-in for the vendor's admin / licensing server (device register and heartbeat, precheck, seats,
# owner claim, headscale enrolment, release notes, support relay). The real server is not available here,
# and no licence, seat or key may be granted by a stand-in: this one refuses every request, always (403).
# Usage: admin_stub.py [port]   (default 7890, on 127.0.0.1; the program reads IXRIRA_ADMIN_SERVER / IXRIRA_ADMIN_PORT)
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Refuse(BaseHTTPRequestHandler):
    def _refuse(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        body = json.dumps({"error": "Požiadavka bola odmietnutá (stand-in servera licencií)."}).encode("utf-8")
        self.send_response(403)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = do_PUT = do_DELETE = do_PATCH = _refuse

    def log_message(self, fmt, *args):
        sys.stderr.write("[admin-stub] " + (fmt % args) + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 7890
    ThreadingHTTPServer(("127.0.0.1", port), Refuse).serve_forever()
