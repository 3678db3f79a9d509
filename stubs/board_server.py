#!/usr/bin/env python3
"""Stand-in for the bulletin board servers (2ch/bbspink, YY, Jikkyo, cha2, jbbs.livedoor.jp).

The program reaches it as an HTTP proxy (http_proxy=http://127.0.0.1:PORT). For any host it
serves the data folder, laid out as <host>/<path>, with byte ranges; it serves
jbbs.livedoor.jp's rawmode.cgi from the same logs, and takes posts through bbs.cgi (Shift_JIS)
and write.cgi (EUC-JP), appending to the log and counting the post in subject.txt (so posts change the data folder).
"""
import argparse, hashlib, html, os, re, sys, threading, time, urllib.parse
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler

DATA = None
LOCK = threading.Lock()
WEEKDAYS = "月火水木金土日"


def log_line(name, mail, message, enc):
    jst = time.gmtime(time.time() + 9 * 3600)
    stamp = time.strftime("%Y/%m/%d", jst) + "(" + WEEKDAYS[jst.tm_wday] + ")" + time.strftime(" %H:%M:%S.00", jst)
    ident = hashlib.md5((name + stamp).encode("utf-8")).hexdigest()[:8]
    body = " <br> ".join(html.escape(line, quote=False) for line in message.splitlines())
    return ("%s<>%s<>%s ID:%s<> %s <>\n" % (html.escape(name or "名無しさん", quote=False), mail, stamp, ident, body)).encode(enc, "replace")


class Handler(BaseHTTPRequestHandler):
    def target(self):
        url = urllib.parse.urlsplit(self.path)
        host = url.hostname or self.headers.get("Host", "").split(":")[0]
        return host, urllib.parse.unquote(url.path)

    def local(self, host, path, index=True):
        full = os.path.normpath(os.path.join(DATA, host, path.lstrip("/")))
        if not full.startswith(DATA + os.sep):
            return None
        return os.path.join(full, "index.html") if index and os.path.isdir(full) else full

    def reply(self, code, body, headers=()):
        self.send_response(code)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        for key, value in headers:
            self.send_header(key, value)
        self.end_headers()
        self.wfile.write(body)

    def page(self, code, enc, title):
        text = "<html><head><title>%s</title></head><body>%s</body></html>" % (title, title)
        self.reply(code, text.encode(enc))

    def do_GET(self):
        host, path = self.target()
        raw = re.match(r"^/bbs/rawmode\.cgi/([^/]+)/([^/]+)/(\d+)/(\d+)-$", path)
        if raw:
            cat, board, key, start = raw.groups()
            file = self.local(host, "%s/%s/dat/%s.dat" % (cat, board, key))
            if not file or not os.path.isfile(file):
                return self.reply(404, b"")
            with LOCK, open(file, "rb") as f:
                lines = f.read().splitlines()
            out = b"".join(b"%d<>%s\n" % (n, line) for n, line in enumerate(lines, 1) if n >= int(start))
            return self.reply(200, out)
        file = self.local(host, path)
        if not file or not os.path.isfile(file):
            return self.reply(404, b"not found")
        with LOCK, open(file, "rb") as f:
            data = f.read()
        asked = re.match(r"bytes=(\d+)-$", self.headers.get("Range", "").strip())
        if not asked:
            return self.reply(200, data)
        start = int(asked.group(1))
        if start >= len(data):
            return self.reply(416, b"", [("Content-Range", "bytes */%d" % len(data))])
        self.reply(206, data[start:], [("Content-Range", "bytes %d-%d/%d" % (start, len(data) - 1, len(data)))])

    def do_POST(self):
        host, path = self.target()
        form = self.rfile.read(int(self.headers.get("Content-Length", "0"))).decode("ascii")
        if path == "/test/bbs.cgi":
            enc = "shift_jis"
            fields = urllib.parse.parse_qs(form, keep_blank_values=True, encoding=enc)
            board, key, name, mail = "bbs", "key", "FROM", "mail"
        elif path.startswith("/bbs/write.cgi"):
            enc = "euc_jp"
            fields = urllib.parse.parse_qs(form, keep_blank_values=True, encoding=enc)
            fields["BBS"] = [fields.get("DIR", [""])[0] + "/" + fields.get("BBS", [""])[0]]
            board, key, name, mail = "BBS", "KEY", "NAME", "MAIL"
        else:
            return self.reply(404, b"")
        get = lambda field: fields.get(field, [""])[0]
        folder = self.local(host, get(board), False)
        dat = folder and os.path.join(folder, "dat", get(key) + ".dat")
        if not dat or not os.path.isfile(dat):
            return self.page(404, enc, "ＥＲＲＯＲ！")
        with LOCK:
            with open(dat, "ab") as f:
                f.write(log_line(get(name), get(mail), get("MESSAGE"), enc))
            subject = os.path.join(folder, "subject.txt")
            with open(subject, "rb") as f:
                listing = f.read()
            counted = re.compile(rb"^(" + re.escape(get(key).encode()) + rb"\.dat(?:<>|,).*\()(\d+)(\)\s*)$", re.M)
            listing = counted.sub(lambda m: m.group(1) + str(int(m.group(2)) + 1).encode() + m.group(3), listing)
            with open(subject, "wb") as f:
                f.write(listing)
        self.page(200, enc, "書きこみました。")

    def log_message(self, format, *args):
        sys.stderr.write("board_server: " + format % args + "\n")


def main():
    global DATA
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "data"))
    args = parser.parse_args()
    DATA = os.path.abspath(args.data)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("listening on %d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
