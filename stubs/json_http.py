"""Shared plumbing of the HTTP stand-ins in this folder (llm_providers.py,
cloud_account_service.py): a JSON request handler and a server on 127.0.0.1. Standard library only."""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class JsonHandler(BaseHTTPRequestHandler):
    """Reads JSON bodies (Content-Length or chunked, as .NET's JsonContent sends them) and answers JSON."""
    log_prefix = 'stub'

    def log_message(self, fmt, *args):
        sys.stderr.write(f'{self.log_prefix}: ' + (fmt % args) + '\n')

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        """The request body, sent with Content-Length or chunked."""
        if 'chunked' not in (self.headers.get('Transfer-Encoding') or '').lower():
            return self.rfile.read(int(self.headers.get('Content-Length') or 0))
        data = b''
        while True:
            size = int(self.rfile.readline().split(b';')[0].strip() or b'0', 16)
            if size == 0:
                while self.rfile.readline() not in (b'\r\n', b'\n', b''):
                    pass
                return data
            data += self.rfile.read(size)
            self.rfile.readline()


def serve(handler, port):
    """Serves on 127.0.0.1:port (0: a free port) and prints the address when ready."""
    server = ThreadingHTTPServer(('127.0.0.1', port), handler)
    print(f'listening on http://127.0.0.1:{server.server_address[1]}', flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
