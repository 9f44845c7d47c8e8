#!/usr/bin/env python3
"""Stand-in for the online speech recognition service behind F.GoogleRecognize
(src/Calnodex/F.Services.cs) and the speech upload in TestVoice.

It answers the speech-api/v2/recognize call on this machine: POST
/speech-api/v2/recognize?output=json&lang=LANG with the audio as the body (audio/x-flac; rate=N,
or any sound ffmpeg reads; a chunked body is accepted). The reply has the service's form, one
JSON object a line, gzip-compressed (Content-Encoding: gzip):
    {"result":[]}
    {"result":[{"alternative":[{"transcript":"...","confidence":0.9},...],"final":true}],"result_index":0}
No speech recognizer is served for these languages, so this is a small word matcher: each
phrase of recognize_phrases.tsv (language<TAB>phrase) for the request's language is spoken by
Debian's espeak-ng (as stubs/tts_server.py speaks), and the phrase whose sound lies nearest the
request's sound (frame energy and zero-crossing features, dynamic time warping) is the
transcript. It recognizes these phrases well in espeak-ng's voice and only roughly in others.

Start: python3 stubs/recognize_server.py [--port 8093] [--phrases FILE]
(binds 127.0.0.1; the program reads the address from CF.RecognizeUrl, set by
CALNODEX_RECOGNIZE_URL, by default http://127.0.0.1:8093/speech-api/v2/recognize).
"""
import argparse
import gzip
import json
import math
import os
import struct
import subprocess
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

RATE = 8000
FRAME = 200   # 25 ms
HOP = 80      # 10 ms


def pcm(data):
    """Any sound ffmpeg reads, as 8 kHz mono samples."""
    out = subprocess.run(["ffmpeg", "-hide_banner", "-loglevel", "error", "-i", "-", "-ar", str(RATE),
                          "-ac", "1", "-f", "s16le", "-"], input=data, capture_output=True, check=True).stdout
    return struct.unpack("<%dh" % (len(out) // 2), out[:len(out) // 2 * 2])


def features(samples):
    """Per frame: log energy, zero crossings, log energy and zero crossings of the slope;
    leading and trailing silence cut, each feature normalized over the utterance."""
    rows = []
    for start in range(0, max(0, len(samples) - FRAME) + 1, HOP):
        f = samples[start:start + FRAME]
        if len(f) < 2:
            break
        d = [f[i] - f[i - 1] for i in range(1, len(f))]
        e = sum(x * x for x in f) / len(f)
        ed = sum(x * x for x in d) / len(d)
        z = sum(1 for i in range(1, len(f)) if (f[i] >= 0) != (f[i - 1] >= 0)) / len(f)
        zd = sum(1 for i in range(1, len(d)) if (d[i] >= 0) != (d[i - 1] >= 0)) / len(d)
        rows.append([math.log(e + 1.0), z, math.log(ed + 1.0), zd])
    if not rows:
        return []
    top = max(r[0] for r in rows)
    voiced = [i for i, r in enumerate(rows) if r[0] > top - 5.0 and r[0] > 6.0]
    if not voiced:
        return []
    rows = rows[voiced[0]:voiced[-1] + 1]
    for k in range(4):
        col = [r[k] for r in rows]
        mean = sum(col) / len(col)
        sd = math.sqrt(sum((x - mean) ** 2 for x in col) / len(col)) or 1.0
        for r in rows:
            r[k] = (r[k] - mean) / sd
    return rows


def dtw(a, b):
    """Mean frame distance along the best warping path of a and b."""
    n, m = len(a), len(b)
    inf = float("inf")
    prev = [inf] * (m + 1)
    prev[0] = 0.0
    prev_len = [0] * (m + 1)
    for i in range(1, n + 1):
        cur = [inf] * (m + 1)
        cur_len = [0] * (m + 1)
        ai = a[i - 1]
        for j in range(1, m + 1):
            bj = b[j - 1]
            cost = math.sqrt(sum((ai[k] - bj[k]) ** 2 for k in range(4)))
            best, length = prev[j - 1], prev_len[j - 1]
            if prev[j] < best:
                best, length = prev[j], prev_len[j]
            if cur[j - 1] < best:
                best, length = cur[j - 1], cur_len[j - 1]
            cur[j] = best + cost
            cur_len[j] = length + 1
        prev, prev_len = cur, cur_len
    return prev[m] / max(1, prev_len[m])


def load_phrases(path):
    table = {}
    with open(path, encoding="utf-8") as f:
        for line in f:
            line = line.rstrip("\n")
            if not line or line.startswith("#") or "\t" not in line:
                continue
            lang, phrase = line.split("\t", 1)
            table.setdefault(lang.strip().lower(), []).append(phrase.strip())
    return table


class Matcher:
    def __init__(self, phrases):
        self.phrases = phrases
        self.templates = {}

    def templates_for(self, lang):
        if lang not in self.templates:
            wavs = []
            for phrase in self.phrases.get(lang, []):
                wav = subprocess.run(["espeak-ng", "-v", lang, "--stdout", phrase],
                                     capture_output=True, check=True).stdout
                wavs.append((phrase, features(pcm(wav))))
            self.templates[lang] = wavs
        return self.templates[lang]

    def recognize(self, audio, lang):
        """The phrases nearest the sound, best first, as (phrase, distance)."""
        feats = features(pcm(audio))
        if not feats:
            return []
        scored = [(p, dtw(feats, t)) for p, t in self.templates_for(lang) if t]
        scored.sort(key=lambda x: x[1])
        return scored


def reply_lines(scored):
    lines = [json.dumps({"result": []})]
    if scored:
        alts = []
        for k, (phrase, dist) in enumerate(scored[:3]):
            alt = {"transcript": phrase}
            if k == 0:
                alt["confidence"] = round(1.0 / (1.0 + dist), 4)
            alts.append(alt)
        lines.append(json.dumps({"result": [{"alternative": alts, "final": True}], "result_index": 0},
                                ensure_ascii=False))
    return "\n".join(lines) + "\n"


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    matcher = None

    def read_body(self):
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            body = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return body
                body += self.rfile.read(size)
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def do_POST(self):
        url = urlsplit(self.path)
        body = self.read_body()
        if url.path != "/speech-api/v2/recognize":
            self.send_error(404)
            return
        params = parse_qs(url.query)
        lang = (params.get("lang") or ["en"])[0].lower().split("-")[0]
        try:
            scored = self.matcher.recognize(body, lang)
        except (OSError, subprocess.CalledProcessError) as e:
            self.send_error(400, "unreadable audio: " + str(e))
            return
        data = gzip.compress(reply_lines(scored).encode("utf-8"))
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Encoding", "gzip")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        sys.stderr.write("recognize stand-in: " + (fmt % args) + "\n")


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    ap = argparse.ArgumentParser(description="Stand-in speech recognition service on 127.0.0.1")
    ap.add_argument("--port", type=int, default=8093)
    ap.add_argument("--phrases", default=os.path.join(here, "recognize_phrases.tsv"))
    args = ap.parse_args()
    Handler.matcher = Matcher(load_phrases(args.phrases))
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
