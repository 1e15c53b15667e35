#!/usr/bin/env python3
"""Stand-ins for the two servers that the service calls and that can't be had here. Each prints every request it gets.

  standins.py licence PORT                    the licence server: it always refuses. POST .../licenza/leggi answers
                                              {"Trovata": false}; licenza/registra, allinea and ping {"Fatto": false}.
  standins.py headoffice PORT USER PASSWORD   the head office: POST /json/reply/LoginRequest answers {"Token": a new
                                              random token} when UserName and Password are the ones given here, else 401.
"""
import http.server, json, sys, uuid

MODE, PORT = sys.argv[1], int(sys.argv[2])
LICENCE = {"leggi": {"Trovata": False}, "registra": {"Fatto": False}, "allinea": {"Fatto": False}, "ping": {"Fatto": False}}


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        print(f"{self.path} {body}", flush=True)
        status, answer = 404, {"Error": "not found"}
        if MODE == "licence" and "/licenza/" in self.path:
            answer = LICENCE.get(self.path.rsplit("/", 1)[-1], answer)
            status = 200 if answer in LICENCE.values() else 404
        elif MODE == "headoffice" and self.path == "/json/reply/LoginRequest":
            login = json.loads(body)
            if [login.get("UserName"), login.get("Password")] == sys.argv[3:5]:
                status, answer = 200, {"Token": uuid.uuid4().hex}
            else:
                status, answer = 401, {"Error": "wrong user or password"}
        data = json.dumps(answer).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)
        print(f"  -> {status} {answer}", flush=True)

    def log_message(self, *args):
        pass


http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
