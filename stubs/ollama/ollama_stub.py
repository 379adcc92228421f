#!/usr/bin/env python3
# Stand-in for Ollama (the local AI runtime at http://localhost:11434), which is not available here.
# It serves only the two calls the program makes:
#   GET  /v1/models  -> {"object":"list","data":[{"id":"nomic-embed-text:latest",...}]}   (GetOllamaModelsAsync, Health)
#   POST /api/embed  {"model","input": string | [strings], "keep_alive"} -> {"model","embeddings":[[float,...],...]}
#                    (EmbedSingleAsync; an unknown model gets 404 like Ollama's "model not found")
# The embedding is computed from the text it is sent: a hashed bag of words (lower case, accents removed,
# words of 2+ letters or digits, plus word pairs) into a fixed-size vector, L2-normalised. Texts that share
# words get a high cosine similarity, unrelated texts a low one.
# Usage: ollama_stub.py [port]   (default 11434, on 127.0.0.1)
import hashlib
import json
import math
import re
import sys
import time
import unicodedata
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MODEL = "nomic-embed-text:latest"
DIMS = 384


def words(text):
    folded = "".join(c for c in unicodedata.normalize("NFD", text.lower()) if unicodedata.category(c) != "Mn")
    return [w for w in re.findall(r"\w+", folded) if len(w) >= 2]


def embed(text):
    vec = [0.0] * DIMS
    ws = words(text)
    for feature in ws + [a + " " + b for a, b in zip(ws, ws[1:])]:
        h = int.from_bytes(hashlib.blake2b(feature.encode("utf-8"), digest_size=8).digest(), "little")
        vec[h % DIMS] += 1.0 if (h >> 32) & 1 else -1.0
    norm = math.sqrt(sum(v * v for v in vec))
    return [v / norm for v in vec] if norm else vec


class Ollama(BaseHTTPRequestHandler):
    def _send(self, status, obj):
        body = json.dumps(obj).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.path.split("?")[0] == "/v1/models":
            self._send(200, {"object": "list", "data": [
                {"id": MODEL, "object": "model", "created": int(time.time()), "owned_by": "library"}]})
        else:
            self._send(404, {"error": "404 page not found"})

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""
        if self.path.split("?")[0] != "/api/embed":
            self._send(404, {"error": "404 page not found"})
            return
        try:
            req = json.loads(raw or b"{}")
        except ValueError as ex:
            self._send(400, {"error": "invalid JSON: " + str(ex)})
            return
        model = req.get("model") or ""
        if model not in (MODEL, MODEL.split(":")[0]):
            self._send(404, {"error": 'model "%s" not found, try pulling it first' % model})
            return
        inp = req.get("input")
        texts = inp if isinstance(inp, list) else [inp or ""]
        start = time.perf_counter_ns()
        vectors = [embed(str(t)) for t in texts]
        self._send(200, {"model": MODEL, "embeddings": vectors,
                         "total_duration": time.perf_counter_ns() - start,
                         "prompt_eval_count": sum(len(words(str(t))) for t in texts)})

    def log_message(self, fmt, *args):
        sys.stderr.write("[ollama-stub] " + (fmt % args) + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 11434
    ThreadingHTTPServer(("127.0.0.1", port), Ollama).serve_forever()
