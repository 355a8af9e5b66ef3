#!/usr/bin/env python3
# Stand-in for a SharePoint document library, as the UploadToSharePoint plug-in (QuickUpload) reaches
# it: an HTTP PUT of a file to <folder URL>/<file name> with the user's credentials (HTTP Basic, answered
# to the 401 challenge). A PUT with the right user and password stores the file under the data folder at
# its URL path (201); any other credential is refused (401). GET with the credentials returns a stored file.
#   sharepoint.py PORT DATA_FOLDER USER PASSWORD
import base64
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlparse


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.address_string(), fmt % args))

    def reply(self, status, data=b"", extra=()):
        self.send_response(status)
        for k, v in extra:
            self.send_header(k, v)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def authorised(self):
        expected = "Basic " + base64.b64encode(("%s:%s" % (self.server.user, self.server.password)).encode()).decode()
        if self.headers.get("Authorization") == expected:
            return True
        # drain the body so the client can read the challenge
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        self.reply(401, b"unauthorised", [("WWW-Authenticate", 'Basic realm="SharePoint"')])
        return False

    def target(self):
        rel = os.path.normpath(unquote(urlparse(self.path).path)).lstrip("/")
        return None if rel.startswith("..") or not rel or rel == "." else os.path.join(self.server.data, rel)

    def do_PUT(self):
        if not self.authorised():
            return
        path = self.target()
        data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if path is None:
            return self.reply(400, b"bad path")
        os.makedirs(os.path.dirname(path), exist_ok=True)
        with open(path, "wb") as f:
            f.write(data)
        self.reply(201, b"created")

    def do_GET(self):
        if not self.authorised():
            return
        path = self.target()
        if path is None or not os.path.isfile(path):
            return self.reply(404, b"not found")
        with open(path, "rb") as f:
            self.reply(200, f.read())


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    server.data, server.user, server.password = sys.argv[2], sys.argv[3], sys.argv[4]
    os.makedirs(server.data, exist_ok=True)
    server.serve_forever()
