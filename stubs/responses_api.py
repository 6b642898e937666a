#!/usr/bin/env python3
"""Stand-in for the OpenAI Responses API, which this machine cannot reach. It is not OpenAI: on 127.0.0.1 it
takes POST /v1/responses, refuses a request without a bearer key (401) or without a model (400), and answers
in the Responses format with a suggestion worked out from the request's model, technical data and goal.
Start: python3 stubs/responses_api.py [PORT]   (port 8787 when none is given)"""
import json, re, sys
from http.server import BaseHTTPRequestHandler, HTTPServer


def suggest(model, request):
    technical, _, goal = request.partition('\nObjetivo informado: ')
    size = re.search(r'dimensões (\d+)x(\d+)', technical)
    seconds = re.search(r'Duração ([\d.]+)s', technical)
    small = re.search(r'pequen|mensag|whatsapp|e-?mail|enviar|compartilh', goal, re.I)
    height = int(size.group(2)) if size else 0
    megabytes = re.search(r'(\d+)\s*MB', goal, re.I)
    text = [f'Sugestão do modelo {model} para um vídeo de {size.group(1) + "x" + size.group(2) if size else "tamanho desconhecido"}'
            f'{", " + seconds.group(1) + " s" if seconds else ""}, com o objetivo "{goal.strip()}":',
            f'- Qualidade {"Compacto" if small else "Equilibrado"}, H.264 em MP4, o formato mais compatível.',
            f'- Resolução {"até 720p" if small and height > 720 else "Original"}.']
    if megabytes:
        text.append(f'- Tamanho desejado de {megabytes.group(1)} MB (aproximado).')
    return '\n'.join(text)


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != '/v1/responses':
            return self.answer(404, {'error': {'message': 'not found'}})
        if not re.match(r'Bearer \S+', self.headers.get('Authorization', '')):
            return self.answer(401, {'error': {'message': 'missing bearer key'}})
        body = json.loads(self.rfile.read(int(self.headers.get('Content-Length', 0))) or b'{}')
        if not body.get('model'):
            return self.answer(400, {'error': {'message': 'missing model'}})
        text = suggest(body['model'], body.get('input', ''))
        self.answer(200, {'object': 'response', 'model': body['model'], 'status': 'completed', 'output': [
            {'type': 'message', 'role': 'assistant', 'content': [{'type': 'output_text', 'text': text}]}]})

    def answer(self, status, payload):
        data = json.dumps(payload, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == '__main__':
    HTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 8787), Handler).serve_forever()
