"""Stand-in for the SOLRIDOR site (solridor.example) and its sign-in service
(your-project-ref.supabase.co/auth/v1), served over HTTPS from this folder's data so the
program can be tried here. Membership is a trial/billing check: it always answers inactive.
Usage: python3 server.py CERT KEY [PORT]   (start-site.sh runs it on 127.0.0.1:443)"""
import json, os, re, secrets, ssl, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
APIKEY = "YOUR_SUPABASE_PUBLISHABLE_KEY"  # the publishable key the program sends
USERS = json.load(open(os.path.join(HERE, "users.json")))
IDS = {a["id"] for a in json.load(open(os.path.join(HERE, "companion-catalogue.json")))["assets"]}
LIFETIME = 3600
sessions, refreshes = {}, {}  # access token -> (user, expiry, refresh token); refresh token -> user


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body=None, kind="application/json"):
        data = body if isinstance(body, bytes) else b"" if body is None else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def token(self):
        auth = self.headers.get("Authorization", "")
        return auth[7:] if auth.startswith("Bearer ") else ""

    def user(self):
        session = sessions.get(self.token())
        return session[0] if session and session[1] > time.time() else None

    def issue(self, user):
        access, refresh = secrets.token_urlsafe(32), secrets.token_urlsafe(32)
        sessions[access] = (user, time.time() + LIFETIME, refresh)
        refreshes[refresh] = user
        self.reply(200, {"access_token": access, "token_type": "bearer", "expires_in": LIFETIME, "refresh_token": refresh})

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        host = (self.headers.get("Host") or "").split(":")[0]
        if host == "your-project-ref.supabase.co" and url.path.startswith("/auth/v1/"):
            return self.auth(method, url.path[len("/auth/v1/"):], query)
        if host == "solridor.example" and method == "GET":
            return self.site(url.path, query)
        self.reply(404, {"code": "not_found"})

    def auth(self, method, path, query):
        if self.headers.get("apikey") != APIKEY:
            return self.reply(401, {"message": "No API key found in request"})
        body = {}
        if method == "POST":
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        grant = query.get("grant_type")
        if method == "POST" and path == "token" and grant == "password":
            user = next((u for u in USERS if u["email"].lower() == str(body.get("email", "")).lower()
                         and u["password"] == body.get("password")), None)
            return self.issue(user) if user else self.reply(400, {"error": "invalid_grant", "error_description": "Invalid login credentials"})
        if method == "POST" and path == "token" and grant == "refresh_token":
            user = refreshes.pop(str(body.get("refresh_token")), None)
            return self.issue(user) if user else self.reply(400, {"error": "invalid_grant", "error_description": "Invalid Refresh Token"})
        if method == "GET" and path == "user":
            user = self.user()
            if not user:
                return self.reply(401, {"message": "invalid JWT"})
            return self.reply(200, {"id": user["id"], "email": user["email"], "email_confirmed_at": user["email_confirmed_at"], "is_anonymous": False})
        if method == "POST" and path == "logout":
            session = sessions.pop(self.token(), None)
            if session:
                refreshes.pop(session[2], None)
            return self.reply(204)
        self.reply(404, {"message": "not found"})

    def site(self, path, query):
        if path == "/companion-catalogue.json" or re.fullmatch(r"/previews/[A-Za-z0-9_.-]+\.jpg", path):
            file = os.path.join(HERE, path[1:])
            if os.path.isfile(file):
                with open(file, "rb") as f:
                    return self.reply(200, f.read(), "image/jpeg" if path.endswith(".jpg") else "application/json")
        elif path in ("/api/member", "/api/download"):
            if not self.user():
                return self.reply(401, {"code": "sign_in_required"})
            if path == "/api/member":
                return self.reply(200, {"active": False})
            if query.get("id") in IDS:
                return self.reply(403, {"code": "membership_required"})
        self.reply(404, {"code": "not_found"})


if __name__ == "__main__":
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[1], sys.argv[2])
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[3]) if len(sys.argv) > 3 else 443), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
