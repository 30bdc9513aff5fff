#!/usr/bin/env python3
# Stand-in for the update server https://updates.example/, which can't be had here. Not the real
# server: a local proxy for programs started with http_proxy=http://127.0.0.1:PORT. It takes the
# CONNECT for updates.example:443 only, answers with its own certificate (made trusted for Mono
# under the current HOME by cert-sync), and serves the update file and its check lines.
# Usage: update_server.py [--port N] FILE VERSION [NOTE ...]   (prints "port N", then each request)
import hashlib, http.server, os, ssl, subprocess, sys

args = sys.argv[1:]
port = 0
if args[:1] == ['--port']:
    port, args = int(args[1]), args[2:]
path, version, notes = args[0], args[1], args[2:]
name = os.path.basename(path)

# One certificate a HOME: with a second one for updates.example in its store, Mono trusts neither.
home = os.path.expanduser('~/.config/update-stand-in')
cert, key = os.path.join(home, 'cert.pem'), os.path.join(home, 'key.pem')
if not os.path.exists(cert):
    os.makedirs(home, exist_ok=True)
    subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '3650', '-subj', '/CN=updates.example',
                    '-addext', 'subjectAltName=DNS:updates.example', '-keyout', key, '-out', cert], check=True, capture_output=True)
    subprocess.run(['cert-sync', '--quiet', '--user', cert], check=True)
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(cert, key)


class Handler(http.server.BaseHTTPRequestHandler):
    def log_message(self, fmt, *a):
        print(fmt % a, flush=True)

    def do_CONNECT(self):
        if self.path != 'updates.example:443':
            return self.send_error(403)
        self.send_response(200)
        self.end_headers()
        self.wfile.flush()
        # The rest of this connection is HTTPS, as from updates.example itself.
        self.connection = tls.wrap_socket(self.connection, server_side=True)
        self.rfile, self.wfile = self.connection.makefile('rb'), self.connection.makefile('wb')
        self.close_connection = False

    def do_GET(self):
        if self.path.split('?')[0] == '/uplay-offline-update':
            data = open(path, 'rb').read()
            lines = ['version=' + version, 'url=https://updates.example/' + name,
                     'sha256=' + hashlib.sha256(data).hexdigest(), 'size=%d' % len(data)]
            body = '\n'.join(lines + (['notes=' + ' | '.join(notes)] if notes else [])).encode()
        elif self.path == '/' + name:
            body = open(path, 'rb').read()
        else:
            return self.send_error(404)
        self.send_response(200)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(('127.0.0.1', port), Handler)
print('port', server.server_address[1], flush=True)
server.serve_forever()
