#!/usr/bin/env python3
"""Stand-in for the discovery (entitlement) service, a licence server that cannot be had here.

It reads each posted DeviceULRRequest, logs it, and always refuses it with 403: no entitlement is
ever granted. Usage: discovery.py [port] (8085 by default, as zalleria.exe.config's
DiscoveryServiceEndpoint names)."""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class RefusingDiscovery(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8", "replace")
        try:
            request = json.loads(body)
            print(f"discovery request for {request.get('pinType')} pin {request.get('pin')!r}, "
                  f"device {request.get('deviceId')!r}, serial {request.get('serial_number')!r}: refused", flush=True)
        except ValueError:
            print(f"unreadable discovery request {body!r}: refused", flush=True)
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.end_headers()
        self.wfile.write(b'{"error":"device not entitled"}')


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8085
    HTTPServer(("127.0.0.1", port), RefusingDiscovery).serve_forever()
