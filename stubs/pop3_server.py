#!/usr/bin/env python3
"""Stand-in for a POP3 mail server (RFC 1939), for PopClient (src/Calnodex/PopClient.cs) and its
PopConnection on this machine.

It serves the mailbox of one user: every *.eml file of a folder, in name order, is one message.
Commands: USER, PASS, STAT, LIST [n], UIDL [n], TOP n k, RETR n, DELE n, NOOP, RSET, CAPA, QUIT.
Multi-line answers end with a line holding ".", and lines starting with "." are dot-stuffed.
DELE marks a message; QUIT removes the marked files. Plain TCP only (no TLS).

Start: python3 stubs/pop3_server.py --dir FOLDER [--port 1110] [--user U] [--password P]
It binds 127.0.0.1 and prints "PORT <n>" once it listens (--port 0 picks a free port).
PopClient reads its defaults from CF.POPHost / CF.POPPort.
"""
import argparse
import os
import socketserver
import sys


def load(folder):
    names = sorted(n for n in os.listdir(folder) if n.endswith(".eml"))
    msgs = []
    for n in names:
        with open(os.path.join(folder, n), "rb") as f:
            data = f.read().replace(b"\r\n", b"\n").replace(b"\n", b"\r\n")
        msgs.append((os.path.join(folder, n), data))
    return msgs


def stuff(lines):
    return [b"." + l if l.startswith(b".") else l for l in lines]


class Handler(socketserver.StreamRequestHandler):
    def send(self, text):
        self.wfile.write(text if isinstance(text, bytes) else text.encode("ascii"))
        self.wfile.flush()

    def send_multi(self, first, lines):
        self.send(first + "\r\n")
        for l in stuff(lines):
            self.send(l + b"\r\n")
        self.send(".\r\n")

    def handle(self):
        opts = self.server.opts
        msgs = load(opts.dir)
        deleted = set()
        user = None
        authed = False
        self.send("+OK POP3 stand-in ready\r\n")
        while True:
            line = self.rfile.readline()
            if not line:
                return
            parts = line.decode("ascii", "replace").strip().split()
            if not parts:
                self.send("-ERR empty command\r\n")
                continue
            cmd, args = parts[0].upper(), parts[1:]

            def message(i):
                if not i.isdigit() or not 1 <= int(i) <= len(msgs) or int(i) in deleted:
                    return None
                return msgs[int(i) - 1][1]

            if cmd == "QUIT":
                if authed:
                    for i in deleted:
                        os.remove(msgs[i - 1][0])
                self.send("+OK bye\r\n")
                return
            if cmd == "CAPA":
                self.send_multi("+OK capabilities", [b"USER", b"TOP", b"UIDL"])
            elif cmd == "USER" and args:
                user = args[0]
                self.send("+OK user accepted\r\n")
            elif cmd == "PASS" and user is not None:
                if user == opts.user and " ".join(args) == opts.password:
                    authed = True
                    self.send("+OK mailbox open, %d messages\r\n" % len(msgs))
                else:
                    user = None
                    self.send("-ERR invalid user or password\r\n")
            elif not authed:
                self.send("-ERR not logged in\r\n")
            elif cmd == "STAT":
                live = [m for i, m in enumerate(msgs, 1) if i not in deleted]
                self.send("+OK %d %d\r\n" % (len(live), sum(len(m[1]) for m in live)))
            elif cmd in ("LIST", "UIDL"):
                def info(i):
                    m = msgs[i - 1]
                    return str(len(m[1])) if cmd == "LIST" else os.path.basename(m[0])
                if args:
                    if message(args[0]) is None:
                        self.send("-ERR no such message\r\n")
                    else:
                        self.send("+OK %s %s\r\n" % (args[0], info(int(args[0]))))
                else:
                    rows = [("%d %s" % (i, info(i))).encode("ascii")
                            for i in range(1, len(msgs) + 1) if i not in deleted]
                    self.send_multi("+OK %d messages" % len(rows), rows)
            elif cmd in ("RETR", "TOP"):
                data = message(args[0]) if args else None
                if data is None or (cmd == "TOP" and (len(args) < 2 or not args[1].isdigit())):
                    self.send("-ERR no such message\r\n")
                    continue
                lines = data.split(b"\r\n")
                if lines and lines[-1] == b"":
                    lines.pop()
                if cmd == "TOP":
                    head = lines.index(b"") if b"" in lines else len(lines)
                    lines = lines[:head + 1 + int(args[1])]
                self.send_multi("+OK %d octets" % len(data), lines)
            elif cmd == "DELE" and args and message(args[0]) is not None:
                deleted.add(int(args[0]))
                self.send("+OK message %s deleted\r\n" % args[0])
            elif cmd == "RSET":
                deleted.clear()
                self.send("+OK\r\n")
            elif cmd == "NOOP":
                self.send("+OK\r\n")
            else:
                self.send("-ERR unknown command or bad argument\r\n")


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--dir", required=True)
    p.add_argument("--port", type=int, default=1110)
    p.add_argument("--user", default="user")
    p.add_argument("--password", default="pass")
    opts = p.parse_args()
    with Server(("127.0.0.1", opts.port), Handler) as srv:
        srv.opts = opts
        print("PORT %d" % srv.server_address[1], flush=True)
        srv.serve_forever()


if __name__ == "__main__":
    sys.exit(main())
