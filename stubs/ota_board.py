#!/usr/bin/env python3
"""Stand-in for a board's OTA HTTP server, as the generated sketch runs it (ESP32 WebServer + Update):
POST /update with a multipart/form-data file upload; the image must start with the ESP magic byte 0xE9,
as Update.begin/Update.end check. The request must carry the HTTP Basic credentials ahap-board:<board key>, the key
read at each request from --key-file (the server's {AppDataPath}/board-key), else it is refused with 401 as the
sketch does. Answers "Update OK — rebooting" or "Update FAILED" (HTTP 200, like the sketch).
Each accepted image is stored in --dir as <n>-<filename> and its size and SHA-256 printed.
Usage: python3 stubs/ota_board.py --port 8180 --key-file App_Data/board-key [--host 127.0.0.1] [--dir /tmp/ota-received]"""
import argparse, base64, hashlib, os
from email.parser import BytesParser
from email.policy import HTTP
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

args_parser = argparse.ArgumentParser()
args_parser.add_argument("--host", default="127.0.0.1")
args_parser.add_argument("--port", type=int, default=80)
args_parser.add_argument("--dir", default="ota-received")
args_parser.add_argument("--key-file", required=True)
args = args_parser.parse_args()
os.makedirs(args.dir, exist_ok=True)


class Handler(BaseHTTPRequestHandler):
    def answer(self, text):
        body = text.encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        if self.path != "/update":
            self.send_error(404)
            return
        raw = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        with open(args.key_file) as f:
            expected = "Basic " + base64.b64encode(f"ahap-board:{f.read().strip()}".encode()).decode()
        if self.headers.get("Authorization") != expected:
            print("refused upload: no or wrong board key", flush=True)
            self.send_response(401)
            self.send_header("WWW-Authenticate", 'Basic realm="Login Required"')
            self.send_header("Content-Length", "0")
            self.send_header("Connection", "close")
            self.end_headers()
            return
        message = BytesParser(policy=HTTP).parsebytes(
            b"Content-Type: " + self.headers.get("Content-Type", "").encode() + b"\r\n\r\n" + raw)
        upload = next((p for p in message.iter_parts() if p.get_filename()), None) if message.is_multipart() else None
        image = upload.get_payload(decode=True) if upload else b""
        if not image or image[0] != 0xE9:
            print(f"rejected upload: {'no file' if upload is None else f'{len(image)} bytes, wrong magic byte'}", flush=True)
            self.answer("Update FAILED")
            return
        count = len(os.listdir(args.dir)) + 1
        path = os.path.join(args.dir, f"{count}-{os.path.basename(upload.get_filename())}")
        with open(path, "wb") as f:
            f.write(image)
        print(f"received {upload.get_filename()}: {len(image)} bytes sha256 {hashlib.sha256(image).hexdigest()} -> {path}", flush=True)
        self.answer("Update OK — rebooting")


print(f"OTA stand-in listening on http://{args.host}:{args.port}/update, storing in {args.dir}", flush=True)
ThreadingHTTPServer((args.host, args.port), Handler).serve_forever()
