#!/usr/bin/env python3
"""Stand-in for the servers Fennotra Browser talks to, which can't be had here, on one local port:
- the Fennotra host API: POST /api/GetFennotraServerEndpoint (AccessToken header, {AccountCode, Token}) answers a JSON
  string holding the WebServerInfo JSON; valid only for the Client IDs in the data file (clients.json);
- the identity provider: GET /client-setup/{id}/has-mfa, GET /accesstoken?clientId=&idToken=, POST /token (refresh_token
  grant) and POST /login (client_id, expires_in: the sign-in that issues the first tokens);
- the client's web server: GET /client/{id}/ is the page Chrome opens; it opens a web socket to Fennotra Browser on the
  port its URL carries and shows that it is connected, then calls the API as the web app does (POST /jb/main/find_me
  with its own title), shows the answer and reports it to GET /client/{id}/report?port=<port>&find_me=<answer>;
- files to download: GET /files/{name}.
Usage: fennotra_server.py --port 8090 [--clients clients.json] [--log requests.log]"""
import argparse, base64, hashlib, hmac, html, json, os, secrets, sys, time, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SECRET = secrets.token_bytes(32)
refresh_tokens = {}  # refresh token -> client id, for the tokens this server issued


def b64(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def sign(header, payload):
    return b64(hmac.new(SECRET, f"{header}.{payload}".encode(), hashlib.sha256).digest())


def issue_tokens(client_id, expires_in):
    now = int(time.time())
    header = b64(json.dumps({"alg": "HS256", "typ": "JWT"}).encode())
    payload = b64(json.dumps({"sub": client_id, "iat": now, "exp": now + expires_in}).encode())
    signature = sign(header, payload)
    refresh_token = secrets.token_urlsafe(24)
    refresh_tokens[refresh_token] = client_id
    return {"id_token": f"{header}.{payload}.{signature}", "refresh_token": refresh_token}


def issued(id_token):
    try:
        header, payload, signature = id_token.split(".")
        return hmac.compare_digest(signature, sign(header, payload))
    except ValueError:
        return False


CLIENT_PAGE = """<!DOCTYPE html>
<html><head><title>Fennotra {client}</title></head>
<body><h1>Fennotra {client}</h1><p id="status">Connecting...</p><p id="api"></p>
<script>
var query = new URLSearchParams(location.search);
var socket = new WebSocket("ws://127.0.0.1:" + query.get("port") + "/ws");
socket.onopen = function () {{
  document.getElementById("status").textContent = "Connected to Fennotra Browser on port " + query.get("port");
  fetch("http://127.0.0.1:" + query.get("port") + "/jb/main/find_me", {{method: "POST", headers: {{"Content-Type": "application/json"}}, body: JSON.stringify({{title: document.title}})}})
    .then(function (response) {{ return response.text(); }}, function (error) {{ return String(error); }})
    .then(function (answer) {{
      document.getElementById("api").textContent = "find_me: " + answer;
      fetch("report?port=" + query.get("port") + "&find_me=" + encodeURIComponent(answer));
    }});
}};
socket.onclose = function () {{ document.getElementById("status").textContent = "Disconnected"; }};
</script></body></html>"""


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, content_type="application/json"):
        data = body if isinstance(body, bytes) else body.encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()

    def do_GET(self):
        url = urllib.parse.urlparse(self.path)
        parts = [p for p in url.path.split("/") if p]
        query = urllib.parse.parse_qs(url.query)
        if len(parts) == 3 and parts[0] == "client-setup" and parts[2] == "has-mfa" and parts[1] in self.server.clients:
            self.answer(200, json.dumps(bool(self.server.clients[parts[1]].get("mfa"))))
        elif parts == ["accesstoken"]:
            if query.get("clientId", [""])[0] in self.server.clients and issued(query.get("idToken", [""])[0]):
                self.answer(200, json.dumps({"access_token": secrets.token_urlsafe(24)}))
            else:
                self.answer(401, json.dumps({"error": "invalid_token"}))
        elif len(parts) == 2 and parts[0] == "client" and parts[1] in self.server.clients:
            self.answer(200, CLIENT_PAGE.format(client=html.escape(parts[1])), "text/html")
        elif len(parts) == 3 and parts[0] == "client" and parts[2] == "report":
            self.answer(200, "")
        elif len(parts) == 2 and parts[0] == "files":
            self.answer(200, f"Fennotra file {parts[1]}\n", "application/octet-stream")
        else:
            self.answer(404, json.dumps({"error": "not found"}))

    def do_POST(self):
        path = urllib.parse.urlparse(self.path).path
        if path == "/api/GetFennotraServerEndpoint":
            request = json.loads(self.body() or "{}")
            token = self.headers.get("AccessToken")
            if not token or token != request.get("Token"):
                self.answer(401, json.dumps("access denied"))
                return
            client = (request.get("AccountCode") or "").upper()
            valid = client in self.server.clients
            address = f"http://127.0.0.1:{self.server.server_port}/client/{client}/" if valid else None
            self.answer(200, json.dumps(json.dumps({"IsValid": valid, "WebServerUri": address})))
        elif path == "/token":
            form = urllib.parse.parse_qs(self.body())
            refresh_token = form.get("refresh_token", [""])[0]
            if form.get("grant_type") == ["refresh_token"] and refresh_token in refresh_tokens:
                client = refresh_tokens.pop(refresh_token)
                self.answer(200, json.dumps(issue_tokens(client, 3600)))
            else:
                self.answer(400, json.dumps({"error": "invalid_grant"}))
        elif path == "/login":
            form = urllib.parse.parse_qs(self.body())
            client = form.get("client_id", [""])[0].upper()
            if client in self.server.clients:
                self.answer(200, json.dumps(issue_tokens(client, int(form.get("expires_in", ["3600"])[0]))))
            else:
                self.answer(400, json.dumps({"error": "invalid_client"}))
        else:
            self.answer(404, json.dumps({"error": "not found"}))

    def log_message(self, format, *args):
        self.server.log.write("%s %s\n" % (self.log_date_time_string(), format % args))
        self.server.log.flush()


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8090)
    parser.add_argument("--clients", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "clients.json"))
    parser.add_argument("--log")
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    with open(args.clients) as f:
        server.clients = {k.upper(): v for k, v in json.load(f).items()}
    server.log = open(args.log, "a") if args.log else sys.stderr
    print(f"Fennotra stand-in server on http://127.0.0.1:{server.server_port}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
