#!/usr/bin/env python3
"""Stand-in for the outside servers Heroscape Card Manager talks to: the AI providers
(OpenAI and Google Gemini chat completions, Anthropic messages) and the maker's update host.
Not the real services; for trying the program where they cannot be reached.

    python3 stubs/ai-server/server.py PORT [MANIFEST.json]

Binds 127.0.0.1:PORT. Point the program at it with "ServiceBaseUrl": "http://127.0.0.1:PORT"
in settings.json (in the program's data folder); requests keep the providers' own paths.

- POST /v1/chat/completions, /v1beta/openai/chat/completions (OpenAI shape), /v1/messages (Anthropic shape):
  * a request holding an image (a card scan) is answered with the JSON object stored in the image's
    PNG text chunk named "card" (tEXt, zTXt or iTXt), fenced as ```json; no such chunk -> a 400 error;
  * otherwise a chat answer computed from the request: it quotes the last question and counts the
    collection lines (and card lines) it was sent.
- GET .../manifest.json: the update manifest, read afresh from manifest.json beside this file
  (or the file named on the command line) on every request, so edits show on the next check.
"""
import base64
import json
import os
import struct
import sys
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
MANIFEST = sys.argv[2] if len(sys.argv) > 2 else os.path.join(HERE, "manifest.json")
SEPARATOR = "\n\n---\n\n"  # what the AI Assistant puts between the collection and the first question


def png_text_chunk(data, keyword):
    """The text of the PNG text chunk `keyword`, or None."""
    if data[:8] != b"\x89PNG\r\n\x1a\n":
        return None
    pos = 8
    while pos + 8 <= len(data):
        length, kind = struct.unpack(">I4s", data[pos:pos + 8])
        body = data[pos + 8:pos + 8 + length]
        pos += 12 + length
        key, _, rest = body.partition(b"\0")
        if key.decode("latin-1") != keyword:
            continue
        if kind == b"tEXt":
            return rest.decode("latin-1")
        if kind == b"zTXt":
            return zlib.decompress(rest[1:]).decode("latin-1")
        if kind == b"iTXt":
            compressed, rest = rest[0], rest[2:]
            _lang, _, rest = rest.partition(b"\0")
            _translated, _, text = rest.partition(b"\0")
            return (zlib.decompress(text) if compressed else text).decode("utf-8")
    return None


def parts(content):
    """(texts, base64 images) of a message's content, in either request shape."""
    if isinstance(content, str):
        return [content], []
    texts, images = [], []
    for p in content or []:
        if p.get("type") == "text":
            texts.append(p.get("text", ""))
        elif p.get("type") == "image_url":  # OpenAI / Gemini: data URL
            images.append(p["image_url"]["url"].split(",", 1)[-1])
        elif p.get("type") == "image":  # Anthropic: base64 source
            images.append(p["source"]["data"])
    return texts, images


def answer(messages):
    """(status, text or error message) for the conversation."""
    user = [m for m in messages if m.get("role") == "user"]
    images = [img for m in user for img in parts(m.get("content"))[1]]
    if images:
        card = png_text_chunk(base64.b64decode(images[-1]), "card")
        if card is None:
            return 400, "stand-in: the image has no PNG text chunk named 'card', so nothing was recognised"
        try:
            json.loads(card)
        except ValueError as e:
            return 400, "stand-in: the image's 'card' chunk is not JSON: %s" % e
        return 200, "```json\n" + card + "\n```"

    texts = ["\n".join(parts(m.get("content"))[0]) for m in user]
    collection = [t.split(SEPARATOR)[0] for t in texts if SEPARATOR in t]
    lines = [l for c in collection for l in c.splitlines() if l.strip()]
    cards = [l for l in lines if " | " in l and not l.startswith(" ")]
    question = texts[-1].split(SEPARATOR)[-1].strip() if texts else ""
    return 200, ('Stand-in reply to "%s" (message %d of this chat). I was sent %d collection lines '
                 "describing %d cards." % (question, len(user), len(lines), len(cards)))


class Handler(BaseHTTPRequestHandler):
    def send_json(self, status, obj):
        body = json.dumps(obj).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if not self.path.split("?")[0].endswith("manifest.json"):
            return self.send_json(404, {"error": "stand-in: only the update manifest is served"})
        try:
            with open(MANIFEST, encoding="utf-8") as f:
                body = f.read().encode("utf-8")
        except OSError as e:
            return self.send_json(500, {"error": "stand-in: %s" % e})
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        path = self.path.split("?")[0]
        try:
            request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        except ValueError as e:
            return self.send_json(400, {"error": {"message": "stand-in: request is not JSON: %s" % e}})
        model = request.get("model", "")
        if path.endswith("/v1/messages"):
            status, text = answer(request.get("messages", []))
            if status != 200:
                return self.send_json(status, {"type": "error", "error": {"type": "invalid_request_error", "message": text}})
            return self.send_json(200, {"id": "msg_stand_in", "type": "message", "role": "assistant", "model": model,
                                        "content": [{"type": "text", "text": text}], "stop_reason": "end_turn"})
        if path.endswith("/chat/completions"):
            status, text = answer(request.get("messages", []))
            if status != 200:
                return self.send_json(status, {"error": {"type": "invalid_request_error", "message": text}})
            return self.send_json(200, {"id": "chatcmpl-stand-in", "object": "chat.completion", "model": model,
                                        "choices": [{"index": 0, "finish_reason": "stop",
                                                     "message": {"role": "assistant", "content": text}}]})
        self.send_json(404, {"error": {"message": "stand-in: unknown path " + path}})


if __name__ == "__main__":
    if len(sys.argv) < 2:
        sys.exit("usage: server.py PORT [MANIFEST.json]")
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("AI/update stand-in on http://127.0.0.1:%s (manifest: %s)" % (sys.argv[1], MANIFEST), flush=True)
    server.serve_forever()
