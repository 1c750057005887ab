#!/usr/bin/env python3
# Stand-in for the subtitle site http://www.zimuku.net, which can't be had here. It serves the
# site's search, detail and download pages over a catalogue folder and is reached as the
# program's HTTP proxy: python3 server.py PORT FOLDER, then http_proxy=http://127.0.0.1:PORT.
# FOLDER holds the subtitle files and catalogue.tsv: NAME, COUNT, FILE a line, tab-separated;
# a subtitle's ID is its line's number, from 1. A subtitle with no FILE gets a detail page with
# no download link.
import html
import os
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

ROW = """<tr>
<td class="first"><a href="/detail/{id}.html" target="_blank" title="{name}">{name}</a></td>
<td class="tac">{format}</td>
<td class="tac lang">简体</td>
<td class="tac hidden-xs">{count}</td>
<td class="tac hidden-xs">2026-12-01</td>
</tr>
"""


def load(folder):
    with open(os.path.join(folder, "catalogue.tsv"), encoding="utf-8") as f:
        return {n: line.split("\t") for n, line in enumerate(f.read().splitlines(), 1) if line}


def search(catalogue, words):
    words = [w.lower() for w in re.split(r"[. ]", words) if w]
    hits = [(n, sub) for n, sub in catalogue.items() if all(w in sub[0].lower() for w in words)]
    if not hits:
        return "<div class=\"box\"><p>没有找到相关字幕</p></div>\n"
    if len(hits) == 1:
        n, (name, _, _) = hits[0]
        return ("<div class=\"box clearfix\"><div class=\"persub clearfix\">\n"
                f"<h1><a href=\"/detail/{n}.html\" target=\"_blank\">{html.escape(name)}</a></h1>\n"
                "</div>\n<div class=\"pagination l clearfix\"></div>\n</div>\n")
    rows = "".join(ROW.format(id=n, name=html.escape(name), count=count,
                              format=os.path.splitext(file)[1][1:].upper())
                   for n, (name, count, file) in hits)
    return f"<table class=\"table\" id=\"subtb\">\n<tbody>\n\n{rows}</tbody>\n</table>\n"


def detail(n, name, file):
    link = (f"<li class=\"li dlsub\"><a id=\"down1\" href=\"dld/{n}.html\" target=\"_blank\">"
            "<span class=\"dl\">下载字幕 | <small>(1KB)</small></span></a></li>\n")
    return f"<h1>{html.escape(name)}</h1>\n<ul>\n{link if file else ''}</ul>\n"


class Site(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        page = re.fullmatch(r"/(detail|dld)/(\d+)\.html", url.path)
        sub = self.server.catalogue.get(int(page.group(2))) if page else None
        if url.path == "/search":
            self.send(search(self.server.catalogue, parse_qs(url.query).get("q", [""])[0]).encode())
        elif sub and page.group(1) == "detail":
            self.send(detail(page.group(2), sub[0], sub[2]).encode())
        elif sub and sub[2]:
            with open(os.path.join(self.server.folder, sub[2]), "rb") as f:
                self.send(f.read(), "application/octet-stream",
                          f"attachment; filename=\"{sub[2]}\"")
        else:
            self.send_error(404)

    def send(self, body, kind="text/html; charset=utf-8", disposition=None):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        if disposition:
            self.send_header("Content-Disposition", disposition)
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Site)
    server.folder = sys.argv[2]
    server.catalogue = load(server.folder)
    server.serve_forever()
