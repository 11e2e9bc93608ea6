#!/usr/bin/env python3
# Stand-in for the Lornerix integration server (IVOpen_getFileinfo.asp, IVOpen_getFile.aspx,
# IVOpen_postFile.aspx), for running OpenProgram2010 on this machine. It serves the files of one folder:
#   python3 lornerix_server.py FOLDER PORT [SERVERID]
# On 127.0.0.1:PORT; prints the integration URL once it listens. A save of FILE keeps the earlier
# content as FILE.vN (savetype 1) and appends "savetype<TAB>comment" to FILE.log.
import os
import secrets
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

folder, port = sys.argv[1], int(sys.argv[2])
server_id = sys.argv[3] if len(sys.argv) > 3 else "1"
keys = {}  # random key -> file name
lock = threading.Lock()


def versions(name):
    n = 0
    while os.path.exists(os.path.join(folder, "%s.v%d" % (name, n + 1))):
        n += 1
    return n


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, body, ctype="text/plain; charset=utf-8"):
        if isinstance(body, str):
            body = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length", 0)))

    def do_GET(self):
        url = urlsplit(self.path)
        q = parse_qs(url.query)
        name = keys.get(q.get("FileKey", [""])[0])
        if not url.path.endswith("/IVOpen_getFile.aspx") or name is None:
            return self.answer(404, "Okänd fil")
        with open(os.path.join(folder, name), "rb") as f:
            self.answer(200, f.read(), "application/octet-stream")

    def do_POST(self):
        url = urlsplit(self.path)
        data = self.body()
        if url.path.endswith("/IVOpen_getFileinfo.asp"):
            key = parse_qs(data.decode("utf-8")).get("key", [""])[0]
            if key not in os.listdir(folder) or not os.path.isfile(os.path.join(folder, key)):
                return self.answer(200, "ERR Filen finns inte")
            random_key = secrets.token_hex(16)
            keys[random_key] = key
            size = os.path.getsize(os.path.join(folder, key))
            return self.answer(200, "OK%s\t%s\t%s\t%d\t%d" % (server_id, random_key, key, size, versions(key) + 1))
        if url.path.endswith("/IVOpen_postFile.aspx"):
            q = parse_qs(url.query)
            name = keys.get(q.get("id", [""])[0])
            savetype = q.get("savetype", [""])[0]
            if name is None or savetype not in ("1", "2") or q.get("si", [""])[0] != str(len(data)):
                return self.answer(200, "ERR Filen kunde inte sparas")
            path = os.path.join(folder, name)
            with lock:
                if savetype == "1":
                    os.replace(path, "%s.v%d" % (path, versions(name) + 1))
                with open(path, "wb") as f:
                    f.write(data)
                with open(path + ".log", "a", encoding="utf-8") as f:
                    f.write("%s\t%s\n" % (savetype, q.get("com", [""])[0]))
            return self.answer(200, "OK")
        self.answer(404, "Okänd sida")


httpd = ThreadingHTTPServer(("127.0.0.1", port), Handler)
print("http://127.0.0.1:%d/integration/" % httpd.server_address[1], flush=True)
httpd.serve_forever()
