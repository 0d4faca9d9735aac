#!/usr/bin/env python3
"""Stand-in for the second-step sign-in service: it approves every sign-in at once.

python3 stubs/service.py PORT CLIENT_ID CLIENT_SECRET  (listens on 127.0.0.1 only)"""
import hashlib
import hmac
import json
import secrets
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit

port, client_id, client_secret = int(sys.argv[1]), sys.argv[2], sys.argv[3]
users_by_code = {}


def fields(query):
    return {name: values[0] for name, values in parse_qs(query).items()}


def proves_secret(form):
    expected = hmac.new(client_secret.encode(), client_id.encode(), hashlib.sha512).hexdigest()
    return form.get("client_id") == client_id and hmac.compare_digest(form.get("client_assertion", ""), expected)


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body=None, location=None):
        self.send_response(status)
        if location:
            self.send_header("Location", location)
        data = json.dumps(body or {}).encode()
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlsplit(self.path)
        query = fields(url.query)
        if url.path != "/oauth/v1/authorize" or query.get("client_id") != client_id or not query.get("redirect_uri"):
            return self.answer(400)
        code = secrets.token_hex(16)
        users_by_code[code] = query.get("duo_uname", "")
        code_name = "duo_code" if query.get("use_duo_code_attribute") == "true" else "code"
        back = query["redirect_uri"]
        back += ("&" if "?" in back else "?") + urlencode({"state": query.get("state", ""), code_name: code})
        self.answer(302, location=back)

    def do_POST(self):
        form = fields(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode())
        path = urlsplit(self.path).path
        if path == "/oauth/v1/health_check":
            return self.answer(200 if proves_secret(form) else 401)
        if path == "/oauth/v1/token" and proves_secret(form) and form.get("code") in users_by_code:
            return self.answer(200, {"preferred_username": users_by_code.pop(form["code"])})
        self.answer(400)


ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
