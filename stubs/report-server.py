#!/usr/bin/env python3
# Stand-in for the technician's report endpoint: listens on 127.0.0.1 (port from the argument,
# default the one of ReportUrl in client-info.json beside it), prints one line per POSTed JSON
# report and answers 200; a body that is not a JSON object gets 400.
import json, os, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlparse


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            report = json.loads(body)
        except ValueError:
            report = None
        if not isinstance(report, dict):
            self.send_response(400)
        else:
            print(" ".join(f"{k}={report.get(k, '')}" for k in ("JobId", "Computer", "Status", "TailscaleIP", "Headline")), flush=True)
            self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def log_message(self, *args):
        pass


def default_port():
    with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "client-info.json"), encoding="utf-8") as f:
        return urlparse(json.load(f)["ReportUrl"]).port


port = int(sys.argv[1]) if len(sys.argv) > 1 else default_port()
HTTPServer(("127.0.0.1", port), Handler).serve_forever()
