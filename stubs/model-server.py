#!/usr/bin/env python3
# Stand-in for the model behind Codex: answers Codex's POST /v1/responses on 127.0.0.1 with an
# event stream whose one message is made from the prompt (the last user message).
# Usage: model-server.py PORT; the run's $CODEX_HOME/config.toml points Codex at it.
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Model(BaseHTTPRequestHandler):
    def do_POST(self):
        request = json.loads(self.rfile.read(int(self.headers['Content-Length'])))
        prompt = ''
        for item in request.get('input', []):
            if item.get('role') == 'user':
                prompt = ''.join(c.get('text', '') for c in item.get('content', []) if c.get('type') == 'input_text')
        answer = 'Stand-in answer to: ' + prompt.strip()
        events = [
            {'type': 'response.created', 'response': {'id': 'r1'}},
            {'type': 'response.output_item.done', 'item': {'type': 'message', 'role': 'assistant', 'id': 'm1',
                                                          'content': [{'type': 'output_text', 'text': answer}]}},
            {'type': 'response.completed', 'response': {'id': 'r1', 'usage': {
                'input_tokens': 1, 'input_tokens_details': None, 'output_tokens': 1,
                'output_tokens_details': None, 'total_tokens': 2}}},
        ]
        self.send_response(200)
        self.send_header('Content-Type', 'text/event-stream')
        self.end_headers()
        for event in events:
            self.wfile.write(('event: %s\ndata: %s\n\n' % (event['type'], json.dumps(event))).encode())


HTTPServer(('127.0.0.1', int(sys.argv[1])), Model).serve_forever()
