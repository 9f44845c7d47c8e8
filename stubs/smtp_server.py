#!/usr/bin/env python3
"""Stand-in mail server (SMTP) for F.SendAttachMail (src/Calnodex/F.Web.cs).

A small SMTP server on this machine: it takes EHLO/HELO, MAIL FROM, RCPT TO, DATA, RSET, NOOP
and QUIT, and stores each mail it is given as DIR/<n>.eml (the message as sent, with an
X-Envelope-To header naming its recipients) instead of passing it on.

Start: python3 stubs/smtp_server.py [--port 2525] [--dir mail]
(binds 127.0.0.1; the program sends to CF.SMTPHost and CF.SMTPPort, set by CALNODEX_SMTP_HOST
and CALNODEX_SMTP_PORT, by default 127.0.0.1 and 2525).
"""
import argparse
import os
import socketserver
import sys
import threading


class Handler(socketserver.StreamRequestHandler):
    folder = "mail"
    lock = threading.Lock()

    def say(self, line):
        self.wfile.write((line + "\r\n").encode("ascii"))
        self.wfile.flush()

    def store(self, rcpts, data):
        os.makedirs(self.folder, exist_ok=True)
        with self.lock:
            n = 1
            while os.path.exists(os.path.join(self.folder, "%d.eml" % n)):
                n += 1
            with open(os.path.join(self.folder, "%d.eml" % n), "wb") as f:
                f.write(b"X-Envelope-To: " + ", ".join(rcpts).encode("utf-8") + b"\r\n" + data)

    def handle(self):
        self.say("220 localhost SMTP stand-in")
        sender, rcpts = None, []
        while True:
            raw = self.rfile.readline()
            if not raw:
                return
            line = raw.decode("utf-8", "replace").rstrip("\r\n")
            verb = line[:4].upper()
            if verb in ("EHLO", "HELO"):
                self.say("250 localhost")
            elif line.upper().startswith("MAIL FROM:"):
                sender, rcpts = line[10:].strip(), []
                self.say("250 OK")
            elif line.upper().startswith("RCPT TO:"):
                if sender is None:
                    self.say("503 MAIL first")
                    continue
                rcpts.append(line[8:].strip().strip("<>"))
                self.say("250 OK")
            elif verb == "DATA":
                if not rcpts:
                    self.say("503 RCPT first")
                    continue
                self.say("354 End data with <CR><LF>.<CR><LF>")
                data = b""
                while True:
                    part = self.rfile.readline()
                    if not part or part in (b".\r\n", b".\n"):
                        break
                    if part.startswith(b".."):
                        part = part[1:]
                    data += part
                self.store(rcpts, data)
                sender, rcpts = None, []
                self.say("250 OK queued")
            elif verb == "RSET":
                sender, rcpts = None, []
                self.say("250 OK")
            elif verb == "NOOP":
                self.say("250 OK")
            elif verb == "QUIT":
                self.say("221 Bye")
                return
            else:
                self.say("502 Command not implemented")


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    ap = argparse.ArgumentParser(description="Stand-in SMTP server on 127.0.0.1")
    ap.add_argument("--port", type=int, default=2525)
    ap.add_argument("--dir", default="mail")
    args = ap.parse_args()
    Handler.folder = args.dir
    server = Server(("127.0.0.1", args.port), Handler)
    sys.stderr.write("smtp stand-in on 127.0.0.1:%d, mail to %s\n" % (args.port, args.dir))
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
