#!/usr/bin/env python3
"""Stand-in for the online encyclopedia that F.Wiki reads (src/Calnodex/F.Services.cs).

It answers the page summary call on this machine: GET /LANG/api/rest_v1/page/summary/TITLE with
the JSON object the caller reads ({"type":"standard","title":...,"extract":...}), or 404 when
no such page exists. Pages are text files DIR/LANG/TITLE.txt (spaces in TITLE as "_", matched
without regard to case); the extract is the page's first paragraph.

Start: python3 stubs/wiki_server.py [--port 8094] [--pages DIR]
(binds 127.0.0.1; the program reads the address from CF.WikiUrl, set by CALNODEX_WIKI_URL, by
default http://127.0.0.1:8094/{lang}/api/rest_v1/page/summary/).
"""
import argparse
import json
import os
import sys
import unicodedata
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

PREFIX = "/api/rest_v1/page/summary/"


def norm(title):
    return unicodedata.normalize("NFC", title).strip().replace(" ", "_").lower()


def find_page(pages, lang, title):
    folder = os.path.join(pages, lang)
    if not os.path.isdir(folder):
        return None
    want = norm(title)
    for name in sorted(os.listdir(folder)):
        if name.endswith(".txt") and norm(name[:-4]) == want:
            return os.path.join(folder, name)
    return None


class Handler(BaseHTTPRequestHandler):
    pages = ""

    def reply(self, code, obj):
        body = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = unquote(urlsplit(self.path).path)
        at = path.find(PREFIX)
        lang = path[1:at] if at > 1 else ""
        title = path[at + len(PREFIX):] if at > 1 else ""
        page = find_page(self.pages, lang, title) if lang and title and "/" not in lang + title else None
        if page is None:
            self.reply(404, {"type": "https://mediawiki.org/wiki/HyperSwitch/errors/not_found",
                             "title": "Not found.", "detail": "Page or revision not found.", "uri": path})
            return
        with open(page, encoding="utf-8-sig") as f:
            text = f.read().strip()
        extract = text.split("\n\n")[0].replace("\n", " ").strip()
        self.reply(200, {"type": "standard", "title": os.path.basename(page)[:-4].replace("_", " "),
                         "lang": lang, "extract": extract})

    def log_message(self, fmt, *args):
        sys.stderr.write("wiki stand-in: " + (fmt % args) + "\n")


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    ap = argparse.ArgumentParser(description="Stand-in encyclopedia on 127.0.0.1")
    ap.add_argument("--port", type=int, default=8094)
    ap.add_argument("--pages", default=os.path.join(here, "wiki_pages"))
    args = ap.parse_args()
    Handler.pages = args.pages
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
