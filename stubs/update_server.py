# Stand-in for the update server: serves one patch file on 127.0.0.1.
# Usage: python3 stubs/update_server.py PORT PATCH_FILE
import sys
import zlib
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlparse


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        api = parse_qs(urlparse(self.path).query).get("api", [""])[0]
        with open(sys.argv[2], "rb") as f:
            data = f.read()
        if api == "query":
            body = b"%08x" % zlib.crc32(data)
        elif api == "patch":
            body = data
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
