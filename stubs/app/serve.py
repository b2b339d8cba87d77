# Stand-in for the Sanitizer engine: serves only what the desktop launcher calls.
import html, json, os, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

home = os.environ.get("SANITIZER_HOME", ".")
port = int(os.environ.get("SANITIZER_PORT", "8765"))
os.makedirs(os.path.join(home, "private"), exist_ok=True)
sys.stderr = open(os.path.join(home, "private", "desktop-launch.log"), "a", buffering=1)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/api/version":
            body, kind = json.dumps({"stamp": os.environ.get("SANITIZER_STAMP", "")}), "application/json"
        elif self.path == "/api/config":
            body, kind = json.dumps({"home": home, "port": port}), "application/json"
        elif self.path == "/":
            body, kind = "<html><body><h1>Sanitizer engine stand-in</h1><p>Home: %s</p></body></html>" % html.escape(home), "text/html"
        else:
            return self.send_error(404)
        data = body.encode()
        self.send_response(200)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


HTTPServer(("127.0.0.1", port), Handler).serve_forever()
