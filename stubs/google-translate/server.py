#!/usr/bin/env python3
"""Stand-in for the translate.google.com page, served over HTTPS on loopback with a self-signed certificate made at start.

GET /?sl=..&tl=..&text=..&op=translate answers a page with a <textarea> holding the text and one <span jsname="W297wb">
per translated line, the elements that Translator reads. Lines are translated from glossary.tsv (columns ko, en, tl, vi);
a line not in it comes back unchanged. Machine translation is not rebuilt.
Usage: server.py PORTFILE  (the port it listens on is written to PORTFILE once it is ready)."""
import csv, html, http.server, os, ssl, subprocess, sys, tempfile, urllib.parse

HERE = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(HERE, "glossary.tsv"), encoding="utf-8") as f:
    GLOSSARY = list(csv.DictReader(f, delimiter="\t"))


def translate(line, source, target):
    for row in GLOSSARY:
        if source in row and target in row and row[source] == line.strip():
            return row[target]
    return line


class Page(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        query = urllib.parse.parse_qs(urllib.parse.urlparse(self.path).query)
        text, source, target = (query.get(k, [""])[0] for k in ("text", "sl", "tl"))
        spans = "".join('<span jsname="W297wb">%s</span><br>' % html.escape(translate(line, source, target))
                        for line in text.split("\n"))
        body = ('<!doctype html><html><head><meta charset="utf-8"><title>Google 번역</title></head><body>'
                '<textarea>%s</textarea><div>%s</div></body></html>' % (html.escape(text), spans)).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    folder = tempfile.mkdtemp()
    key, cert = os.path.join(folder, "key.pem"), os.path.join(folder, "cert.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=translate.google.com",
                    "-keyout", key, "-out", cert], check=True, capture_output=True)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Page)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    with open(sys.argv[1], "w") as f:
        f.write(str(server.server_address[1]))
    server.serve_forever()
