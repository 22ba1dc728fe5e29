#!/usr/bin/env python3
"""Stand-in for an SMS gateway (not a real one): accepts the JSON posts SmsSender makes
({"to", "from", "text"}), keeps them in memory and in sms_gateway.log beside this file, and
lists them as JSON on GET. A post without "to" or "text" is refused with 400.
Usage: python3 stubs/sms_gateway.py PORT"""
import json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

received = []
log = os.path.join(os.path.dirname(os.path.abspath(__file__)), "sms_gateway.log")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            message = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        except ValueError:
            message = {}
        ok = isinstance(message, dict) and message.get("to") and message.get("text")
        if ok:
            received.append(message)
            with open(log, "a", encoding="utf-8") as f:
                f.write(json.dumps(message, ensure_ascii=False) + "\n")
        self.send_response(202 if ok else 400)
        self.end_headers()

    def do_GET(self):
        body = json.dumps(received, ensure_ascii=False).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
