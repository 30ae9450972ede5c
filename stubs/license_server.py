#!/usr/bin/env python3
"""Stand-in for the licence server, which can't be had here: it refuses every validation.
Usage: license_server.py PORT"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        body = b'{"valid": false, "status": "refused", "tier": "none", "daysRemaining": 0}'
        self.send_response(200)
        self.end_headers()
        self.wfile.write(body)


HTTPServer(('127.0.0.1', int(sys.argv[1])), Refuse).serve_forever()
