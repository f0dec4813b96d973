#!/usr/bin/env python3
"""Stand-in for the two servers NORRALIO.exe talks to and that can't be had here:
the sign-in service (https://auth-project.example/auth/v1/...) and the Pretok orders API
(https://orders-data.example/api/norralio). One HTTPS server answers both names, with users
and orders read from pretok-data.json beside this file; sessions and reports live in memory.
Usage: pretok_server.py <cert.pem> <key.pem> [port]   (stubs/run.sh starts it)."""
import copy
import json
import os
import secrets
import ssl
import sys
import threading
import time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(HERE, "pretok-data.json"), encoding="utf-8") as source:
    DATA = json.load(source)
LOCK = threading.Lock()
ACCESS = {}   # access token -> session
REFRESH = {}  # refresh token -> session
LIFETIME = 3600


def now():
    return datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")


def issue(user, session=None):
    """Starts a session, or rotates one: the old tokens stop working."""
    if session is not None:
        ACCESS.pop(session["access"], None)
        REFRESH.pop(session["refresh"], None)
    session = {"user": user, "access": secrets.token_urlsafe(32), "refresh": secrets.token_urlsafe(32),
               "expires": time.time() + LIFETIME}
    ACCESS[session["access"]] = session
    REFRESH[session["refresh"]] = session
    return {"access_token": session["access"], "token_type": "bearer", "expires_in": LIFETIME,
            "refresh_token": session["refresh"], "user": {"id": user["id"], "email": user["email"]}}


def find_order(order_id):
    return next((order for order in DATA["orders"] if order["id"] == order_id), None)


def snapshot(user, selected=None):
    orders = [{"id": o["id"], "version": o["version"], "project": o["project"], "date": o["date"],
               "preparation": o.get("preparation")} for o in DATA["orders"]]
    result = {"actorId": user["id"], "canReport": user["canReport"], "orders": orders,
              "selection": None, "selectedOrder": None}
    if selected is not None:
        order = find_order(selected)
        result["selection"] = {"orderId": selected, "available": order is not None}
        if order is not None:
            result["selectedOrder"] = {"format": "pretok-norralio", "version": 1, "exportedAt": now(),
                                       "order": {"id": order["id"], "version": order["version"],
                                                 "items": copy.deepcopy(order["items"])}}
    return result


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, status, body=None):
        data = b"" if body is None else json.dumps(body).encode("utf-8")
        self.send_response(status)
        if body is not None:
            self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            value = json.loads(self.rfile.read(length) or b"null")
        except ValueError:
            return None
        return value if isinstance(value, dict) else None

    def session(self):
        header = self.headers.get("Authorization") or ""
        session = ACCESS.get(header[7:]) if header.startswith("Bearer ") else None
        return session if session and session["expires"] > time.time() else None

    def route(self, method):
        host = (self.headers.get("Host") or "").split(":")[0]
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        with LOCK:
            if host == "auth-project.example" and url.path.startswith("/auth/v1/"):
                return self.auth(method, url.path[9:], query)
            if host == "orders-data.example" and url.path == "/api/norralio":
                return self.orders(method, query)
        self.reply(404, {"error": "Ni takega naslova."})

    def auth(self, method, path, query):
        if method == "GET" and path == "health":
            return self.reply(200, {"name": "auth", "status": "ok"})
        if method != "POST":
            return self.reply(405, {"error": "Metoda ni podprta."})
        if self.headers.get("apikey") != DATA["apikey"]:
            return self.reply(401, {"error": "Manjka veljaven ključ aplikacije."})
        grant = query.get("grant_type", [None])[0]
        body = self.body() or {}
        if path == "token" and grant == "password":
            user = next((u for u in DATA["users"] if u["email"] == body.get("email")
                         and u["password"] == body.get("password")), None)
            if user is None:
                return self.reply(400, {"error": "invalid_grant", "error_description": "Napačna e-pošta ali geslo."})
            return self.reply(200, issue(user))
        if path == "token" and grant == "refresh_token":
            session = REFRESH.get(body.get("refresh_token"))
            if session is None:
                return self.reply(400, {"error": "invalid_grant", "error_description": "Neveljaven žeton osvežitve."})
            return self.reply(200, issue(session["user"], session))
        if path == "logout":
            session = self.session()
            if session is None:
                return self.reply(401, {"error": "Prijava ni veljavna."})
            ACCESS.pop(session["access"], None)
            REFRESH.pop(session["refresh"], None)
            return self.reply(204)
        self.reply(404, {"error": "Ni takega naslova."})

    def orders(self, method, query):
        session = self.session()
        if session is None:
            return self.reply(401, {"error": "Prijava je potrebna."})
        user = session["user"]
        if not user["canRead"]:
            return self.reply(403, {"error": "Za naročila potrebuješ odobritev vodje v Pretoku."})
        if method == "GET":
            return self.reply(200, snapshot(user, query.get("order", [None])[0]))
        body = self.body() or {}
        report = body.get("report")
        order = find_order(body.get("orderId"))
        if body.get("action") != "cuttingPreparation" or not isinstance(report, dict) or order is None:
            return self.reply(400, {"error": "Neveljavno poročilo."})
        if not user["canReport"]:
            return self.reply(403, {"error": "Poročanje priprave ni dovoljeno."})
        current = {item["id"]: item["revision"] for item in order["items"]}
        revisions = {r.get("id"): r.get("revision") for r in report.get("revisions") or [] if isinstance(r, dict)}
        if revisions != current or sorted(report.get("preparedItems") or []) != sorted(current):
            return self.reply(409, {"error": "Naročilo se je spremenilo. Osveži podatke in preveri razporeditev pred ponovno potrditvijo."})
        order["preparation"] = {"reportId": report.get("id"), "parts": report.get("parts"), "sheets": report.get("sheets"),
                                "reportedBy": user["id"], "reportedAt": now()}
        result = snapshot(user, order["id"])
        result["reportId"] = report.get("id")
        self.reply(200, result)

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def log_message(self, format, *args):
        pass


def main():
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[1], sys.argv[2])
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[3]) if len(sys.argv) > 3 else 443), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("ready", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
