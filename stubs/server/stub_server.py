#!/usr/bin/env python3
"""Stand-in for the servers the parts talk to: the analytics collectors (report-suite hosts under
112.2o7.net, the InnovApps server URL in an event) and the download servers (subscription and
conversion files). None of them can be had here.

It runs as the HTTP proxy that the http_proxy setting points Mono at:
  POST   the absolute URL and the body are appended as one JSON line to the record file; answer 200.
  GET    served from ROOT/<host>/<path>, with Last-Modified; 304 when If-Modified-Since is not older.
  CONNECT  the tunnel is served over TLS with a certificate for the requested host, issued by the
         test CA given with --ca-cert/--ca-key (made and trusted by the test scripts); the requests
         inside are handled as above, with https URLs.
It computes nothing for the client and has no canned answers.
"""
import argparse, json, os, ssl, subprocess, threading
from email.utils import formatdate, parsedate_to_datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

args = None
lock = threading.Lock()


def cert_for(host):
    """A key and certificate for host, issued once by the test CA with the openssl command."""
    with lock:
        base = os.path.join(args.certs, host)
        if not os.path.exists(base + '.crt'):
            os.makedirs(args.certs, exist_ok=True)
            ext = base + '.ext'
            with open(ext, 'w') as f:
                f.write('subjectAltName=DNS:%s\n' % host)
            subprocess.run(['openssl', 'req', '-new', '-newkey', 'rsa:2048', '-nodes', '-subj', '/CN=' + host,
                            '-keyout', base + '.key', '-out', base + '.csr'], check=True, capture_output=True)
            subprocess.run(['openssl', 'x509', '-req', '-in', base + '.csr', '-CA', args.ca_cert, '-CAkey', args.ca_key,
                            '-CAcreateserial', '-days', '30', '-extfile', ext, '-out', base + '.crt'],
                           check=True, capture_output=True)
        return base + '.crt', base + '.key'


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    scheme = 'http'
    tunnel_host = None

    def url(self):
        if self.tunnel_host:
            return '%s://%s%s' % (self.scheme, self.tunnel_host, self.path)
        return self.path

    def answer(self, code, body=b'', headers=()):
        self.send_response(code)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        if body and self.command != 'HEAD':
            self.wfile.write(body)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        with lock, open(args.record, 'a', encoding='utf-8') as f:
            f.write(json.dumps({'url': self.url(), 'body': body.decode('utf-8', 'replace')}) + '\n')
        self.answer(200)

    def do_GET(self):
        parts = urlsplit(self.url())
        path = os.path.normpath(os.path.join(args.root, parts.hostname or '', parts.path.lstrip('/')))
        if not path.startswith(os.path.abspath(args.root) + os.sep) or not os.path.isfile(path):
            return self.answer(404)
        mtime = int(os.path.getmtime(path))
        since = self.headers.get('If-Modified-Since')
        if since:
            try:
                if mtime <= parsedate_to_datetime(since).timestamp():
                    return self.answer(304, headers=[('Last-Modified', formatdate(mtime, usegmt=True))])
            except (TypeError, ValueError):
                pass
        with open(path, 'rb') as f:
            self.answer(200, f.read(), [('Last-Modified', formatdate(mtime, usegmt=True))])

    do_HEAD = do_GET

    def do_CONNECT(self):
        host = self.path.rsplit(':', 1)[0]
        self.send_response(200, 'Connection Established')
        self.end_headers()
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(*cert_for(host))
        try:
            conn = context.wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError):
            self.close_connection = True
            return
        tunnel = type('Tunnel', (Handler,), {'scheme': 'https', 'tunnel_host': host})
        tunnel(conn, self.client_address, self.server)
        self.close_connection = True

    def log_message(self, fmt, *a):
        pass


def main():
    global args
    p = argparse.ArgumentParser(description=__doc__.split('\n')[0])
    p.add_argument('--port', type=int, default=3128)
    p.add_argument('--root', required=True, help='files to serve, as ROOT/<host>/<path>')
    p.add_argument('--record', required=True, help='file that receives one JSON line per POST')
    p.add_argument('--ca-cert')
    p.add_argument('--ca-key')
    p.add_argument('--certs', default='certs', help='folder for the per-host certificates')
    args = p.parse_args()
    args.root = os.path.abspath(args.root)
    ThreadingHTTPServer(('127.0.0.1', args.port), Handler).serve_forever()


if __name__ == '__main__':
    main()
