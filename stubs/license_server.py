#!/usr/bin/env python3
"""Stand-in for the A-HAP licence server (LicenseServer:ActivationUrl and LicenseServer:ReleaseUrl).

It answers POST /api/license/activate and POST /api/license/release with the JSON that
LicenseService reads ({"success": false, "message": "..."}) and always refuses: no key is ever
accepted and no licence is ever released. It checks the request body LicenseService posts
(licenseKey, installationId, machineFingerprintHash, productCode) and says in its message why
the request was refused.

    python3 stubs/license_server.py [port]     (default 5299, listens on 127.0.0.1)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REQUIRED = ("licenseKey", "installationId", "machineFingerprintHash", "productCode")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        action = {"/api/license/activate": "activation", "/api/license/release": "release"}.get(self.path)
        if action is None:
            return self.reply(404, "Not found: " + self.path)

        try:
            body = json.loads(self.read_body() or b"null")
        except ValueError:
            return self.reply(400, "The request body is not valid JSON.")
        if not isinstance(body, dict):
            return self.reply(400, "The request body must be a JSON object.")
        missing = [name for name in REQUIRED if not str(body.get(name) or "").strip()]
        if missing:
            return self.reply(400, "Missing fields: " + ", ".join(missing) + ".")

        key, installation = body["licenseKey"].strip(), body["installationId"].strip()
        if action == "activation":
            message = f"License key '{key}' is not valid for product {body['productCode']}."
        else:
            message = f"License key '{key}' is not activated on installation {installation}; nothing to release."
        self.reply(403, message)

    def read_body(self):
        # HttpClient posts JSON content chunked, without a Content-Length.
        if "chunked" not in self.headers.get("Transfer-Encoding", "").lower():
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        data = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
            if size == 0:
                while self.rfile.readline().strip():
                    pass
                return data
            data += self.rfile.read(size)
            self.rfile.readline()

    def reply(self, status, message):
        data = json.dumps({"success": False, "message": message}).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5299
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(f"licence server stand-in on http://127.0.0.1:{port} (always refuses)", flush=True)
    server.serve_forever()
