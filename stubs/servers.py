#!/usr/bin/env python3
"""Stand-in for the internet targets the program reaches, all on 127.0.0.1.

- HTTP :8089  /__down?bytes=N sends N bytes, /__up takes an upload (speed test server);
              /json answers like an IP-information service (the network's owner).
- TCP  :80    accepts connections (the connectivity doctor's internet probe).
- TLS  :443   answers the HTTPS probes with a certificate issued by the sample network's
              filtering provider (made with openssl on first start).
"""
import os, socket, ssl, subprocess, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *a):
        pass

    def do_GET(self):
        u = urlparse(self.path)
        if u.path == "/__down":
            n = int(parse_qs(u.query).get("bytes", ["0"])[0])
            self.send_response(200)
            self.send_header("Content-Length", str(n))
            self.end_headers()
            chunk = b"\0" * 65536
            while n > 0:
                k = min(n, len(chunk))
                try:
                    self.wfile.write(chunk[:k])
                except OSError:
                    return
                n -= k
        elif u.path == "/json":
            body = b'{"ip": "192.0.2.10", "org": "AS64500 Sample Net Ltd"}'
            self.send_response(200)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)
        else:
            self.send_error(404)

    def do_POST(self):
        n = int(self.headers.get("Content-Length", "0"))
        while n > 0:
            d = self.rfile.read(min(n, 1 << 20))
            if not d:
                break
            n -= len(d)
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()


def listen(port, wrap=None):
    s = socket.socket()
    s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    s.bind(("127.0.0.1", port))
    s.listen(16)
    while True:
        c, _ = s.accept()
        def serve(c=c):
            try:
                if wrap:
                    c = wrap.wrap_socket(c, server_side=True)
                    c.recv(1)
            except (OSError, ssl.SSLError):
                pass
            finally:
                c.close()
        threading.Thread(target=serve, daemon=True).start()


def main():
    cert = os.path.join(HERE, "machine", "filter-cert.pem")
    key = os.path.join(HERE, "machine", "filter-key.pem")
    if not os.path.exists(cert):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365",
                        "-keyout", key, "-out", cert, "-subj", "/O=NetFree/CN=NetFree CA"],
                       check=True, capture_output=True)
    tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    tls.load_cert_chain(cert, key)
    for port, wrap in ((80, None), (443, tls)):
        threading.Thread(target=listen, args=(port, wrap), daemon=True).start()
    print("stand-in servers on 127.0.0.1: 8089, 80, 443", flush=True)
    ThreadingHTTPServer(("127.0.0.1", 8089), Handler).serve_forever()


if __name__ == "__main__":
    main()
