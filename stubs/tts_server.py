#!/usr/bin/env python3
"""Stand-in for the online text-to-speech service behind F.GoogleVoice, F.GoogleVoiceBytes and
F.GoogleVoiceBytesEn (src/Calnodex/F.Services.cs).

It answers the translate_tts call on this machine: GET /translate_tts?ie=UTF-8&tl=LANG&q=TEXT
(tl "vi", "en", "en-US", ...) with the spoken text as MP3 (audio/mpeg). The speech is made by
Debian's espeak-ng in the voice of the language and encoded to MP3 by ffmpeg.

Start: python3 stubs/tts_server.py [--port 8092]
(binds 127.0.0.1; the program reads the address from CF.VoiceUrl, set by CALNODEX_VOICE_URL,
by default http://127.0.0.1:8092/translate_tts).
"""
import argparse
import subprocess
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit


def speak(text, lang, fmt="mp3"):
    """The text spoken by espeak-ng in the language's voice, as MP3 (or WAV) bytes."""
    voice = lang.lower().split("-")[0] or "en"
    wav = subprocess.run(["espeak-ng", "-v", voice, "--stdout", text],
                         capture_output=True, check=True).stdout
    if fmt == "wav":
        return wav
    return subprocess.run(["ffmpeg", "-hide_banner", "-loglevel", "error", "-f", "wav", "-i", "-",
                           "-f", "mp3", "-"], input=wav, capture_output=True, check=True).stdout


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path != "/translate_tts":
            self.send_error(404)
            return
        params = parse_qs(url.query, keep_blank_values=True)
        text = " ".join(params.get("q", [])).strip()
        lang = (params.get("tl") or ["en"])[0]
        if not text:
            self.send_error(400, "q is needed")
            return
        try:
            body = speak(text, lang)
        except (OSError, subprocess.CalledProcessError) as e:
            self.send_error(500, str(e))
            return
        self.send_response(200)
        self.send_header("Content-Type", "audio/mpeg")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        sys.stderr.write("tts stand-in: " + (fmt % args) + "\n")


def main():
    ap = argparse.ArgumentParser(description="Stand-in text-to-speech service on 127.0.0.1")
    ap.add_argument("--port", type=int, default=8092)
    args = ap.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
