#!/usr/bin/env python3
"""Stand-in for the QuasaVel setup (authorization) service, for runs and tests on this machine only.

It is not the real service and never authorizes: GET /v1/check always refuses, with reason
"pending" once an access request for that machine and product has been recorded, else
"not-entitled". POST /v1/request-access records a request whose machine is a GUID and whose
person, email and phone are non-empty (200), and rejects anything else (400). Requests are kept in
memory only. Usage: python3 stubs/setup-service.py PORT (listens on 127.0.0.1).
"""
import json
import sys
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

requests = set()


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path != "/v1/check":
            return self.answer(404, {"error": "not found"})
        query = parse_qs(url.query)
        key = (query.get("machine", [""])[0].lower(), query.get("product", [""])[0])
        if key in requests:
            return self.answer(200, {"authorized": False, "reason": "pending", "message": "Your access request is waiting for approval."})
        return self.answer(200, {"authorized": False, "reason": "not-entitled", "message": "This PC has no access yet. Send an access request."})

    def do_POST(self):
        if urlsplit(self.path).path != "/v1/request-access":
            return self.answer(404, {"error": "not found"})
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            machine = str(uuid.UUID(body["machine"]))
            if not all(str(body.get(field) or "").strip() for field in ("person", "email", "phone")):
                raise ValueError("person, email and phone are required")
        except (ValueError, KeyError, TypeError, AttributeError) as error:
            return self.answer(400, {"error": str(error)})
        requests.add((machine, body.get("product") or ""))
        return self.answer(200, {"status": "recorded"})


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
