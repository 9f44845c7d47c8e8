#!/usr/bin/env python3
"""Stand-in for the online translation service that F.GoogleTranlate calls (src/Calnodex/F.Media.cs).

It answers the translate_a/single call on this machine: GET or POST (form body) with the
parameters sl (source language), tl (target language) and q (the text), and replies with the
nested JSON array the caller reads: [[[translated, source, null, null, 10], ...], null, sl].
Each line of q is one sentence. The translation is computed from a word list
(translate_words.tsv beside this file: from, to, source phrase, target phrase), which works
in both directions: the longest known phrase at each place is replaced, and unknown words
pass through unchanged.

Start: python3 stubs/translate_server.py [--port 8091] [--words FILE]
(binds 127.0.0.1; F.GoogleTranlate reads the address from CALNODEX_TRANSLATE_URL, by default
http://127.0.0.1:8091/translate_a/single).
"""
import argparse
import json
import os
import sys
import unicodedata
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit


def is_cjk(ch):
    """True for characters of scripts written without spaces between words."""
    o = ord(ch)
    return (0x3040 <= o <= 0x30FF or 0x3400 <= o <= 0x4DBF or 0x4E00 <= o <= 0x9FFF
            or 0xF900 <= o <= 0xFAFF or 0xFF66 <= o <= 0xFF9F or 0xAC00 <= o <= 0xD7AF)


def is_word_char(ch):
    """A letter or digit of a script that separates words with spaces."""
    return ch.isalnum() and not is_cjk(ch)


def load_words(path):
    """Reads the word list into {(from, to): {source_lower: target}}, both directions."""
    table = {}
    with open(path, encoding="utf-8") as f:
        for line in f:
            line = line.rstrip("\n")
            if not line or line.startswith("#"):
                continue
            parts = line.split("\t")
            if len(parts) != 4:
                continue
            src_lang, dst_lang, src, dst = [unicodedata.normalize("NFC", p.strip()) for p in parts]
            table.setdefault((src_lang, dst_lang), {}).setdefault(src.lower(), dst)
            table.setdefault((dst_lang, src_lang), {}).setdefault(dst.lower(), src)
    return table


def match_case(source, target):
    """Gives the target a capital first letter when the source has one."""
    if source[:1].isupper() and target[:1].islower():
        return target[:1].upper() + target[1:]
    return target


def translate_line(line, words):
    """Replaces the longest known phrase at each place; everything else is copied."""
    keys = sorted(words, key=len, reverse=True)
    lower = line.lower()
    pieces = []  # (text, translated)
    i = 0
    while i < len(line):
        found = None
        starts_word = i == 0 or not (is_word_char(line[i - 1]) and is_word_char(line[i]))
        if starts_word:
            for key in keys:
                if not lower.startswith(key, i):
                    continue
                end = i + len(key)
                if end < len(line) and is_word_char(line[end]) and is_word_char(line[end - 1]):
                    continue  # the key ends inside a word
                found = key
                break
        if found is not None:
            pieces.append((match_case(line[i:i + len(found)], words[found]), True))
            i += len(found)
            continue
        # Copy one unknown word (or one character of a script without spaces, or one mark).
        j = i + 1
        if is_word_char(line[i]):
            while j < len(line) and is_word_char(line[j]):
                j += 1
        pieces.append((line[i:j], False))
        i = j
    out = ""
    for k, (text, translated) in enumerate(pieces):
        # Translated words that met without a space in the source get one between them.
        if out and text and (translated or pieces[k - 1][1]):
            if is_word_char(out[-1]) and is_word_char(text[0]):
                out += " "
        out += text
    return out


def translate(text, sl, tl, table):
    """Returns the reply array for text, one sentence per line."""
    words = table.get((sl, tl), {})
    sentences = []
    for line in text.splitlines(keepends=True):
        body = line.rstrip("\r\n")
        ending = line[len(body):]
        sentences.append([translate_line(body, words) + ending, line, None, None, 10])
    return [sentences, None, sl]


class Handler(BaseHTTPRequestHandler):
    table = {}

    def answer(self, query):
        if urlsplit(self.path).path != "/translate_a/single":
            self.send_error(404)
            return
        params = parse_qs(query, keep_blank_values=True)
        if "q" not in params or "sl" not in params or "tl" not in params:
            self.send_error(400, "sl, tl and q are needed")
            return
        q = unicodedata.normalize("NFC", "\n".join(params["q"]))
        reply = translate(q, params["sl"][0], params["tl"][0], self.table)
        body = json.dumps(reply, ensure_ascii=False).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        self.answer(urlsplit(self.path).query)

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        form = self.rfile.read(length).decode("utf-8")
        query = urlsplit(self.path).query
        self.answer(query + "&" + form if query else form)

    def log_message(self, fmt, *args):
        sys.stderr.write("translate stand-in: " + (fmt % args) + "\n")


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    ap = argparse.ArgumentParser(description="Stand-in translation service on 127.0.0.1")
    ap.add_argument("--port", type=int, default=8091)
    ap.add_argument("--words", default=os.path.join(here, "translate_words.tsv"))
    args = ap.parse_args()
    Handler.table = load_words(args.words)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
