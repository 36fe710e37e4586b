#!/usr/bin/env python3
"""Stand-in for a workspace's mail server (workspace preferences EmailSmtpHost/EmailSmtpPort):
a plain SMTP server on 127.0.0.1 without TLS, built on Debian's python3-aiosmtpd
(apt-get install -y python3-aiosmtpd). It offers AUTH PLAIN/LOGIN over the plain connection and
accepts any user and password (the backend always signs in), and stores every mail it receives
as a .eml file in the given folder (named by arrival order), so runs and tests can read them.

    /usr/bin/python3 stubs/smtp_sink.py --dir MAILDIR [--port N]   (N = 0 or left out: a free port)

Prints "listening on 127.0.0.1:PORT" when ready. Set the workspace preferences to host 127.0.0.1,
that port, TLS off, any user that is an e-mail address (it is the sender) and any password.
"""
import argparse
import os
import socket
import threading
import time

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult


class Store:
    def __init__(self, folder):
        self.folder = folder
        self.count = 0
        self.lock = threading.Lock()

    async def handle_DATA(self, server, session, envelope):
        with self.lock:
            self.count += 1
            name = os.path.join(self.folder, f'{self.count:04d}.eml')
        head = f'X-Envelope-From: {envelope.mail_from}\r\nX-Envelope-To: {", ".join(envelope.rcpt_tos)}\r\n'
        with open(name + '.tmp', 'wb') as f:
            f.write(head.encode() + envelope.original_content)
        os.replace(name + '.tmp', name)
        return '250 Message accepted for delivery'


def accept_any(server, session, envelope, mechanism, auth_data):
    return AuthResult(success=True)


def main():
    ap = argparse.ArgumentParser(description='SMTP sink for runs and tests')
    ap.add_argument('--dir', required=True)
    ap.add_argument('--port', type=int, default=0)
    args = ap.parse_args()
    os.makedirs(args.dir, exist_ok=True)
    port = args.port
    if port == 0:
        with socket.socket() as s:
            s.bind(('127.0.0.1', 0))
            port = s.getsockname()[1]
    controller = Controller(Store(args.dir), hostname='127.0.0.1', port=port,
                            authenticator=accept_any, auth_require_tls=False)
    controller.start()
    print(f'listening on 127.0.0.1:{port}', flush=True)
    try:
        while True:
            time.sleep(3600)
    except KeyboardInterrupt:
        controller.stop()


if __name__ == '__main__':
    main()
