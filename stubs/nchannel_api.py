#!/usr/bin/env python3
# Stand-in for the nChannel API (the maker's, not to be had), for CloudProcessor2's NQueue mode. On 127.0.0.1,
# at the port of API_URL, it answers GET /CloudWorkQueue?status=S&count=N from a request whose Authorization
# header is TOKEN with up to N items of ITEMS_JSON ([{"ID": 1, "Status": 1}, ...]) in status S, each once.
# Usage: nchannel_api.py API_URL TOKEN ITEMS_JSON
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlparse

api_url, token, items_file = sys.argv[1:4]
with open(items_file) as f:
    items = json.load(f)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        if self.headers.get("Authorization") != token:
            return self.send_error(401)
        if url.path != "/CloudWorkQueue":
            return self.send_error(404)
        query = parse_qs(url.query)
        status, count = query["status"][0], int(query["count"][0])
        found = [item for item in items if str(item["Status"]) == status and not item.get("Taken")][:count]
        for item in found:
            item["Taken"] = True
        body = json.dumps(found).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", urlparse(api_url).port), Handler).serve_forever()
