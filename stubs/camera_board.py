#!/usr/bin/env python3
"""Stand-in for an ESP32-CAM camera board (the CameraWebServer firmware).

The board serves a still JPEG at GET /capture (port 80) and an MJPEG stream
(multipart/x-mixed-replace) at GET /stream (port 81). This script serves the same two
paths on two ports of your choice, with real baseline JPEG frames it encodes itself
(grey 160x120, a bright bar that moves on every frame), using only the standard library.

    python3 stubs/camera_board.py --host 127.0.0.1 --capture-port 8080 --stream-port 8081

Point a feed's SnapshotPort / StreamPort at these ports; the board's IP comes from its heartbeat.
"""
import argparse
import itertools
import struct
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

WIDTH, HEIGHT = 160, 120
BOUNDARY = "123456789000000000000987654321"
# Standard luminance DC table (JPEG Annex K.3); the AC table holds only end-of-block.
DC_BITS = [0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0]
DC_VALS = list(range(12))
AC_BITS = [1] + [0] * 15
AC_VALS = [0]


def huffman_codes(bits, vals):
    codes, code, k = {}, 0, 0
    for length in range(1, 17):
        for _ in range(bits[length - 1]):
            codes[vals[k]] = (code, length)
            code += 1
            k += 1
        code <<= 1
    return codes


DC_CODES = huffman_codes(DC_BITS, DC_VALS)
EOB = huffman_codes(AC_BITS, AC_VALS)[0]


def segment(marker, payload):
    return struct.pack(">BBH", 0xFF, marker, len(payload) + 2) + payload


def encode_jpeg(levels):
    """levels[row][col] is the grey level (0-255) of each 8x8 block; each block is flat, so only its DC term is coded."""
    out, acc, nbits = bytearray(), 0, 0

    def put(value, length):
        nonlocal acc, nbits
        acc = (acc << length) | (value & ((1 << length) - 1))
        nbits += length
        while nbits >= 8:
            nbits -= 8
            byte = (acc >> nbits) & 0xFF
            out.append(byte)
            if byte == 0xFF:
                out.append(0)

    previous = 0
    for row in levels:
        for level in row:
            dc = (level - 128) * 8  # DC of a flat block with a quantiser of 1
            diff, previous = dc - previous, dc
            size = abs(diff).bit_length()
            put(*DC_CODES[size])
            if size:
                put(diff if diff > 0 else diff + (1 << size) - 1, size)
            put(*EOB)
    if nbits:
        put(0xFF, 8 - nbits)  # pad with one-bits

    head = b"\xff\xd8" + segment(0xE0, b"JFIF\x00\x01\x01\x00\x00\x01\x00\x01\x00\x00")
    head += segment(0xDB, b"\x00" + b"\x01" * 64)
    head += segment(0xC0, struct.pack(">BHHBBBB", 8, HEIGHT, WIDTH, 1, 1, 0x11, 0))
    head += segment(0xC4, b"\x00" + bytes(DC_BITS) + bytes(DC_VALS))
    head += segment(0xC4, b"\x10" + bytes(AC_BITS) + bytes(AC_VALS))
    head += segment(0xDA, b"\x01\x01\x00\x00\x3f\x00")
    return head + bytes(out) + b"\xff\xd9"


_counter = itertools.count()


def next_frame():
    n = next(_counter)
    cols, rows = WIDTH // 8, HEIGHT // 8
    return encode_jpeg([[240 if c == n % cols else 40 + 8 * r for c in range(cols)] for r in range(rows)])


class CaptureHandler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?")[0] != "/capture":
            self.send_error(404)
            return
        frame = next_frame()
        self.send_response(200)
        self.send_header("Content-Type", "image/jpeg")
        self.send_header("Content-Disposition", "inline; filename=capture.jpg")
        self.send_header("Content-Length", str(len(frame)))
        self.end_headers()
        self.wfile.write(frame)


class StreamHandler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?")[0] != "/stream":
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", "multipart/x-mixed-replace;boundary=" + BOUNDARY)
        self.end_headers()
        try:
            while True:
                frame = next_frame()
                self.wfile.write(f"--{BOUNDARY}\r\nContent-Type: image/jpeg\r\nContent-Length: {len(frame)}\r\n\r\n".encode())
                self.wfile.write(frame + b"\r\n")
                self.wfile.flush()
                time.sleep(0.2)
        except (BrokenPipeError, ConnectionResetError):
            pass


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--capture-port", type=int, default=80)
    parser.add_argument("--stream-port", type=int, default=81)
    args = parser.parse_args()
    capture = ThreadingHTTPServer((args.host, args.capture_port), CaptureHandler)
    stream = ThreadingHTTPServer((args.host, args.stream_port), StreamHandler)
    stream.daemon_threads = capture.daemon_threads = True
    threading.Thread(target=stream.serve_forever, daemon=True).start()
    print(f"camera stand-in: http://{args.host}:{args.capture_port}/capture and http://{args.host}:{args.stream_port}/stream", flush=True)
    capture.serve_forever()


if __name__ == "__main__":
    main()
