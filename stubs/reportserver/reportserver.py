#!/usr/bin/env python3
"""Stand-in for the crash report server (HTTP on 127.0.0.1).

Takes BugReport's multipart POST, stores each report in STORE/<n>/ (report.zip and one
<field>.txt per form field) and answers "Success" for a log report, else
"Reference:CYREVIA-<n>", n being the number of reports stored so far.
"""
import argparse, http.server, os, re


def parse(body, boundary):
    fields = {}
    for part in body.split(b'\r\n--' + boundary):
        head, sep, value = part.partition(b'\r\n\r\n')
        m = re.search(rb'name="(\w+)"', head)
        if sep and m:
            fields[m.group(1).decode()] = value[:-2] if value.endswith(b'\r\n') else value
    return fields


def main():
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument('--store', required=True)
    p.add_argument('--port', type=int, default=8081)
    a = p.parse_args()
    os.makedirs(a.store, exist_ok=True)

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_POST(self):
            body = self.rfile.read(int(self.headers['Content-Length']))
            boundary = re.search(r'boundary=(\S+)', self.headers['Content-Type']).group(1).encode()
            fields = parse(body, boundary)
            n = len(os.listdir(a.store)) + 1
            folder = os.path.join(a.store, str(n))
            os.makedirs(folder)
            for name, value in fields.items():
                open(os.path.join(folder, 'report.zip' if name == 'file' else name + '.txt'), 'wb').write(value)
            reply = b'Success' if fields.get('type') == b'log' else b'Reference:CYREVIA-%d' % n
            self.send_response(200)
            self.send_header('Content-Length', str(len(reply)))
            self.end_headers()
            self.wfile.write(reply)

        def log_message(self, fmt, *args):
            pass

    server = http.server.ThreadingHTTPServer(('127.0.0.1', a.port), Handler)
    print('report server on 127.0.0.1:%d storing in %s' % (server.server_address[1], a.store), flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
