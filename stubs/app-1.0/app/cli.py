"""Replacement for the product's local web service (app.cli), written with Python's standard library.

main(['serve', '--no-browser']) serves on 127.0.0.1:AIHOT_PORT until asked to stop:
GET /api/ping (the marker zhihu-ops-ai and this process's id), GET / (a plain admin page),
POST /api/app/shutdown (exit code 0) and POST /api/app/restart (exit code 3, as after an update)."""
import json
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PAGE = '<!doctype html><meta charset="utf-8"><title>管理后台</title><h1>管理后台</h1><p>后台服务运行中。</p>'
EXIT_CODES = {'/api/app/shutdown': 0, '/api/app/restart': 3}


def main(argv):
    if argv[:1] != ['serve']:
        print('usage: serve [--no-browser]')
        return 2
    port = int(os.environ.get('AIHOT_PORT', '8765'))
    exit_code = []

    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            if self.path == '/api/ping':
                self.reply(200, 'application/json', json.dumps({'app': 'zhihu-ops-ai', 'pid': os.getpid()}))
            elif self.path == '/':
                self.reply(200, 'text/html; charset=utf-8', PAGE)
            else:
                self.reply(404, 'text/plain', 'not found')

        def do_POST(self):
            if self.path not in EXIT_CODES:
                return self.reply(404, 'text/plain', 'not found')
            self.reply(200, 'application/json', '{"ok": true}')
            exit_code.append(EXIT_CODES[self.path])
            server.shutdown()

        def log_message(self, fmt, *args):
            try:
                super().log_message(fmt, *args)
            except OSError:
                pass  # the launcher that read this output has gone: keep serving, to be reused

        def reply(self, status, kind, body):
            data = body.encode('utf-8')
            self.send_response(status)
            self.send_header('Content-Type', kind)
            self.send_header('Content-Length', str(len(data)))
            self.end_headers()
            self.wfile.write(data)

    server = ThreadingHTTPServer(('127.0.0.1', port), Handler)
    print('serving on http://127.0.0.1:%d/ (pid %d)' % (port, os.getpid()), flush=True)
    server.serve_forever()
    server.server_close()
    return exit_code[0] if exit_code else 0
