#!/usr/bin/env python3
# STAND-IN FOR TESTING ONLY: a tiny fake of a 宝塔 (Baota) panel login server,
# written for the tests in this repository. It is NOT the real panel and
# implements only the small login protocol the client here uses.
#
#   bt_panel_stub.py --user NAME --password PWD [--port N] [--entrance /PATH] [--https]
#
# Prints one line "listening on http(s)://127.0.0.1:PORT" once ready.
import argparse
import hashlib
import html
import json
import os
import secrets
import signal
import shutil
import ssl
import subprocess
import sys
import tempfile
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

SESSIONS = {}          # sid -> {"entrance_ok": bool, "user": str or None}
LOCK = threading.Lock()
CONF = None


def page(title, body):
    return ("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>%s</title>"
            "</head><body>%s</body></html>" % (html.escape(title), body)).encode("utf-8")


class Handler(BaseHTTPRequestHandler):
    server_version = "bt-panel-stub/1.0"

    def log_message(self, fmt, *args):
        sys.stderr.write("[stub] %s %s\n" % (self.address_string(), fmt % args))

    def session(self):
        """Return (sid, state, is_new)."""
        sid = None
        for part in self.headers.get("Cookie", "").split(";"):
            k, _, v = part.strip().partition("=")
            if k == "BT_SESSION":
                sid = v
        with LOCK:
            if sid and sid in SESSIONS:
                return sid, SESSIONS[sid], False
            sid = secrets.token_hex(16)
            SESSIONS[sid] = {"entrance_ok": False, "user": None}
            return sid, SESSIONS[sid], True

    def reply(self, code, ctype, data, sid, new):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        if new:
            self.send_header("Set-Cookie", "BT_SESSION=%s; Path=/; HttpOnly" % sid)
        self.end_headers()
        self.wfile.write(data)

    def reply_json(self, code, obj, sid, new):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.reply(code, "application/json; charset=utf-8", data, sid, new)

    def reply_html(self, code, data, sid, new):
        self.reply(code, "text/html; charset=utf-8", data, sid, new)

    def not_found(self, sid, new):
        self.reply_html(404, page("404", "<h1>404</h1><p>入口校验失败：请使用正确的安全入口登录面板</p>"),
                        sid, new)

    def do_GET(self):
        sid, st, new = self.session()
        path = urlsplit(self.path).path
        norm = path.rstrip("/") or "/"
        entrance = CONF.entrance or "/login"
        if norm == entrance:
            st["entrance_ok"] = True
            form = ("<h1>宝塔面板登录</h1><form method=\"post\" action=\"/login\">"
                    "用户名 <input name=\"username\"> 密码 <input name=\"password\" type=\"password\">"
                    "<input type=\"hidden\" name=\"safe_mode\" value=\"0\">"
                    "<button>登录</button></form>")
            self.reply_html(200, page("宝塔面板登录", form), sid, new)
        elif path == "/" and st["user"]:
            host = self.headers.get("Host") or "127.0.0.1:%d" % CONF.real_port
            body = ("<h1>宝塔面板</h1><p>已登录：%s</p><p>%s</p>"
                    % (html.escape(st["user"]), html.escape(host)))
            self.reply_html(200, page("宝塔面板", body), sid, new)
        else:
            self.not_found(sid, new)

    def do_POST(self):
        sid, st, new = self.session()
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length > 0 else b""
        if urlsplit(self.path).path != "/login":
            return self.not_found(sid, new)
        if not st["entrance_ok"]:
            return self.reply_json(403, {"status": False, "msg": "请先通过安全入口访问面板"}, sid, new)
        form = parse_qs(raw.decode("utf-8", "replace"), keep_blank_values=True)
        user = form.get("username", [""])[0]
        pwd = form.get("password", [""])[0]
        safe = form.get("safe_mode", ["0"])[0]
        if safe == "1":
            expect = hashlib.sha256(CONF.password.encode("utf-8")).hexdigest()
        else:
            expect = CONF.password
        if user == CONF.user and pwd == expect:
            st["user"] = user
            self.reply_json(200, {"status": True, "msg": "登录成功"}, sid, new)
        else:
            self.reply_json(200, {"status": False, "msg": "账号或密码错误"}, sid, new)


def main():
    global CONF
    ap = argparse.ArgumentParser(description="Stand-in Baota panel login server (testing only)")
    ap.add_argument("--port", type=int, default=8888)
    ap.add_argument("--entrance", default="")
    ap.add_argument("--user", required=True)
    ap.add_argument("--password", required=True)
    ap.add_argument("--https", action="store_true")
    CONF = ap.parse_args()
    ent = CONF.entrance.strip().rstrip("/")
    if ent and not ent.startswith("/"):
        ent = "/" + ent
    CONF.entrance = ent

    srv = ThreadingHTTPServer(("127.0.0.1", CONF.port), Handler)
    srv.daemon_threads = True
    CONF.real_port = srv.server_address[1]
    tmp = None
    scheme = "http"
    if CONF.https:
        tmp = tempfile.mkdtemp(prefix="btstub-")
        key, crt = os.path.join(tmp, "key.pem"), os.path.join(tmp, "cert.pem")
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "1",
                        "-subj", "/CN=127.0.0.1", "-keyout", key, "-out", crt],
                       check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        ctx.load_cert_chain(crt, key)
        # handshake lazily in the handler thread so one bad client can't stall accept()
        srv.socket = ctx.wrap_socket(srv.socket, server_side=True, do_handshake_on_connect=False)
        scheme = "https"
    signal.signal(signal.SIGTERM, lambda *a: sys.exit(0))
    print("listening on %s://127.0.0.1:%d" % (scheme, CONF.real_port), flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        srv.server_close()
        if tmp:
            shutil.rmtree(tmp, ignore_errors=True)


if __name__ == "__main__":
    main()
