#!/usr/bin/env python3
"""Stand-in for the cloud account service (backend settings CloudAuth:ApiUrl and
CloudAuth:SharedSecret), which also holds each owner's plan, answering the four calls the backend
makes and one that only tests make:

  POST /register          {email, password, name, lastName}          -> 200 {} | 400 {error}
  POST /verify-local      {email, password, sharedSecret}            -> {valid, name, lastName, reason}
  POST /workspace-sync    {sharedSecret, ownerEmail, workspaceId, member{email,name}, action}
                          -> {status, collaboratorCount, limit, upgradeUrl, subscription{...}}
  POST /report-execution  {sharedSecret, ownerEmail, count}          -> {executionCount, executionLimit, blockRun}
  POST /test/set-paid     {email}                                    -> 200 {}  (tests only: plan "active")

It keeps, in memory, the accounts registered through it (passwords as salted PBKDF2 hashes,
usable at once: no confirmation mail), the members each workspace was told to have
(action "join" adds, "leave" removes) and the executions reported per owner. Every owner is
unpaid: its subscription is status "trial" for --trial-days from its registration here (an owner
never seen before: from its first call), with daysLeft and trialEndsAt to match, then "expired"
(daysLeft 0). Only POST /test/set-paid makes an owner "active" (no trialEndsAt/daysLeft); no
option does. blockRun, in /workspace-sync's subscription and /report-execution's answer, is true
once the owner's reported executions reach --execution-limit; an expired trial alone does not
block, as the backend's own text for it ("Upgrade to keep your workspace running long-term")
has the workspace still running. The limits are its options. With --shared-secret, calls that
carry a sharedSecret must match it (403).

    python3 stubs/cloud_account_service.py [--port N] [--shared-secret S] [--trial-days N]
                                          [--execution-limit N] [--collaborator-limit N]

Prints "listening on http://127.0.0.1:PORT" when ready. Standard library only.
"""
import argparse
import hashlib
import hmac
import json
import math
import os
import threading
from datetime import datetime, timedelta, timezone

from json_http import JsonHandler, serve

ARGS = None
LOCK = threading.Lock()
ACCOUNTS = {}    # email -> {salt, hash, name, lastName}
MEMBERS = {}     # workspaceId -> {email: name}
EXECUTIONS = {}  # owner email -> count
TRIALS = {}      # owner email -> when its trial started (registration or first call)
PAID = set()     # owner emails a test set paid


def hash_password(password, salt):
    return hashlib.pbkdf2_hmac('sha256', password.encode(), salt, 100_000).hex()


def subscription(owner):
    status, ends, days = 'active', None, None
    if owner not in PAID:
        now = datetime.now(timezone.utc)
        ends = TRIALS.setdefault(owner, now) + timedelta(days=ARGS.trial_days)
        days = max(0, math.ceil((ends - now) / timedelta(days=1)))
        status, ends = 'trial' if days > 0 else 'expired', ends.isoformat()
    count = EXECUTIONS.get(owner, 0)
    return {'status': status, 'trialEndsAt': ends, 'daysLeft': days,
            'executionLimit': ARGS.execution_limit, 'executionCount': count,
            'blockRun': count >= ARGS.execution_limit}


class Handler(JsonHandler):
    log_prefix = 'cloud-stub'

    def do_POST(self):
        try:
            req = json.loads(self.body() or b'{}')
        except json.JSONDecodeError:
            return self.answer(400, {'error': 'Request body is not JSON.'})
        if 'sharedSecret' in req and ARGS.shared_secret and req['sharedSecret'] != ARGS.shared_secret:
            return self.answer(403, {'error': 'Invalid shared secret.'})
        route = {'/register': self.register, '/verify-local': self.verify,
                 '/workspace-sync': self.sync, '/report-execution': self.report,
                 '/test/set-paid': self.set_paid}.get(self.path)
        if route is None:
            return self.answer(404, {'error': f'No such route: {self.path}'})
        with LOCK:
            route(req)

    def register(self, req):
        email = (req.get('email') or '').strip().lower()
        password = req.get('password') or ''
        if not email or not password:
            return self.answer(400, {'error': 'Email and password are required.'})
        if email in ACCOUNTS:
            return self.answer(400, {'error': 'Email already in use.'})
        salt = os.urandom(16)
        ACCOUNTS[email] = {'salt': salt, 'hash': hash_password(password, salt),
                           'name': req.get('name') or '', 'lastName': req.get('lastName') or ''}
        TRIALS.setdefault(email, datetime.now(timezone.utc))
        self.answer(200, {'message': 'Account created.'})

    def verify(self, req):
        acc = ACCOUNTS.get((req.get('email') or '').strip().lower())
        ok = acc is not None and hmac.compare_digest(
            acc['hash'], hash_password(req.get('password') or '', acc['salt']))
        if not ok:
            return self.answer(200, {'valid': False, 'name': None, 'lastName': None,
                                     'reason': 'invalid_credentials'})
        self.answer(200, {'valid': True, 'name': acc['name'], 'lastName': acc['lastName'], 'reason': None})

    def sync(self, req):
        owner = (req.get('ownerEmail') or '').strip().lower()
        members = MEMBERS.setdefault(req.get('workspaceId') or '', {owner: owner})
        member = req.get('member') or {}
        email = (member.get('email') or '').strip().lower()
        if req.get('action') == 'leave':
            members.pop(email, None)
        elif email:
            members[email] = member.get('name') or email
        count = len([m for m in members if m != owner])
        self.answer(200, {'status': 'warning' if count > ARGS.collaborator_limit else 'ok',
                          'collaboratorCount': count, 'limit': ARGS.collaborator_limit,
                          'upgradeUrl': '', 'subscription': subscription(owner)})

    def report(self, req):
        owner = (req.get('ownerEmail') or '').strip().lower()
        if not owner:
            return self.answer(400, {'error': 'ownerEmail is required.'})
        EXECUTIONS[owner] = EXECUTIONS.get(owner, 0) + int(req.get('count') or 0)
        sub = subscription(owner)
        self.answer(200, {'executionCount': sub['executionCount'],
                          'executionLimit': sub['executionLimit'], 'blockRun': sub['blockRun']})

    def set_paid(self, req):
        PAID.add((req.get('email') or '').strip().lower())
        self.answer(200, {})


def main():
    global ARGS
    ap = argparse.ArgumentParser(description='cloud account service stand-in')
    ap.add_argument('--port', type=int, default=0)
    ap.add_argument('--shared-secret', default='')
    ap.add_argument('--trial-days', type=float, default=14)
    ap.add_argument('--execution-limit', type=int, default=1000)
    ap.add_argument('--collaborator-limit', type=int, default=10)
    ARGS = ap.parse_args()
    serve(Handler, ARGS.port)


if __name__ == '__main__':
    main()
