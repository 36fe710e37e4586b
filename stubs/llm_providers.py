#!/usr/bin/env python3
"""Stand-in for the LLM provider APIs: Anthropic (POST /v1/messages), OpenAI
(POST /v1/chat/completions) and Gemini (POST /v1beta/models/{model}:generateContent).

Used where those services can't be reached. Point the backend at it with
Ai:AnthropicBaseUrl, Ai:OpenAIBaseUrl and Ai:GeminiBaseUrl = http://127.0.0.1:PORT.
It answers each request in the provider's own response shape; the reply text is built from
the request: when the system prompt asks for labelled lines ("DESCRIPTION: <...>", as the
backend's error analysis does), one line per label carrying a digest of the user message;
when the prompt asks for valid JSON only, the JSON example the prompt gives; otherwise an echo
of the user message. A request without an API key gets the provider's 401.

    python3 stubs/llm_providers.py [--port N]      (N = 0 or left out: a free port)

Prints "listening on http://127.0.0.1:PORT" when ready. Standard library only.
"""
import argparse
import json
import re
import time
from urllib.parse import parse_qs, urlparse

from json_http import JsonHandler, serve

LABEL = re.compile(r'^\s*([A-Z][A-Z_ ]*[A-Z]):\s*<', re.MULTILINE)
GEMINI = re.compile(r'^/v1beta/models/([^/:]+):generateContent$')


def text_of(content):
    """A message's text: a plain string or a list of text blocks/parts."""
    if isinstance(content, str):
        return content
    if isinstance(content, list):
        return '\n'.join(p.get('text', '') for p in content if isinstance(p, dict))
    return ''


def reply_for(system, user):
    digest = ' | '.join(line.strip() for line in user.splitlines() if line.strip())
    if len(digest) > 300:
        digest = digest[:300] + '...'
    labels = list(dict.fromkeys(LABEL.findall(system or '')))
    # A prompt that asks for JSON only (the Studio's analysis and column mapping) gets the JSON
    # example the prompt itself gives, from its first '{' to its last '}'.
    for prompt in (system or '', user):
        if 'valid json' in prompt.lower() and '{' in prompt:
            try:
                return json.dumps(json.loads(prompt[prompt.index('{'):prompt.rindex('}') + 1]))
            except json.JSONDecodeError:
                pass
    if labels:
        return '\n'.join(f'{label}: stand-in {label.lower()} of: {digest}' for label in labels)
    return f'Stand-in reply to: {user}'


class Handler(JsonHandler):
    log_prefix = 'llm-stub'

    def do_POST(self):
        url = urlparse(self.path)
        try:
            req = json.loads(self.body() or b'{}')
        except json.JSONDecodeError:
            return self.answer(400, {'error': {'message': 'request body is not JSON'}})

        if url.path == '/v1/messages':
            if not self.headers.get('x-api-key'):
                return self.answer(401, {'type': 'error', 'error': {
                    'type': 'authentication_error', 'message': 'x-api-key header is required'}})
            msgs = [m for m in req.get('messages', []) if m.get('role') == 'user']
            user = text_of(msgs[-1].get('content')) if msgs else ''
            text = reply_for(text_of(req.get('system')), user)
            return self.answer(200, {
                'id': f'msg_stub_{int(time.time() * 1000)}', 'type': 'message', 'role': 'assistant',
                'model': req.get('model', ''), 'content': [{'type': 'text', 'text': text}],
                'stop_reason': 'end_turn', 'stop_sequence': None,
                'usage': {'input_tokens': len(user.split()), 'output_tokens': len(text.split())}})

        if url.path == '/v1/chat/completions':
            if not (self.headers.get('Authorization') or '').startswith('Bearer '):
                return self.answer(401, {'error': {
                    'message': 'You didn\'t provide an API key.', 'type': 'invalid_request_error',
                    'param': None, 'code': None}})
            msgs = req.get('messages', [])
            system = '\n'.join(text_of(m.get('content')) for m in msgs if m.get('role') in ('system', 'developer'))
            users = [m for m in msgs if m.get('role') == 'user']
            user = text_of(users[-1].get('content')) if users else ''
            text = reply_for(system, user)
            return self.answer(200, {
                'id': f'chatcmpl-stub{int(time.time() * 1000)}', 'object': 'chat.completion',
                'created': int(time.time()), 'model': req.get('model', ''),
                'choices': [{'index': 0, 'message': {'role': 'assistant', 'content': text},
                             'finish_reason': 'stop'}],
                'usage': {'prompt_tokens': len(user.split()), 'completion_tokens': len(text.split()),
                          'total_tokens': len(user.split()) + len(text.split())}})

        match = GEMINI.match(url.path)
        if match:
            if not (self.headers.get('x-goog-api-key') or parse_qs(url.query).get('key')):
                return self.answer(401, {'error': {
                    'code': 401, 'message': 'API key is required', 'status': 'UNAUTHENTICATED'}})
            system = text_of((req.get('systemInstruction') or {}).get('parts'))
            users = [c for c in req.get('contents', []) if c.get('role', 'user') == 'user']
            user = text_of(users[-1].get('parts')) if users else ''
            text = reply_for(system, user)
            return self.answer(200, {
                'candidates': [{'content': {'role': 'model', 'parts': [{'text': text}]},
                                'finishReason': 'STOP', 'index': 0}],
                'usageMetadata': {'promptTokenCount': len(user.split()),
                                  'candidatesTokenCount': len(text.split()),
                                  'totalTokenCount': len(user.split()) + len(text.split())},
                'modelVersion': match.group(1)})

        return self.answer(404, {'error': {'message': f'no such route: {url.path}'}})


def main():
    ap = argparse.ArgumentParser(description='LLM provider stand-in')
    ap.add_argument('--port', type=int, default=0)
    args = ap.parse_args()
    serve(Handler, args.port)


if __name__ == '__main__':
    main()
