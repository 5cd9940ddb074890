#!/usr/bin/env python3
"""Stand-in for the game's patch server (HTTP on 127.0.0.1).

From a data folder with one folder per product version
    DATA/Launcher/<version>/<files below the game root, e.g. Launcher/CYREVIALauncher.exe>
    DATA/Client/<version>/<files below the game root, e.g. Binaries/CYREVIAGame.exe>
    DATA/www/<files served as they are: EnvironmentGame files, release notes>
it publishes into OUT what the launcher's cDownloader reads:
    Patches.xml                    <Launcher|Client|Background Version=".." Signature="SHA-256 of the manifest"/>
    <Name><Version>.xml.zip        the manifest: <Manifest><File Filename Timestamp Size CRC DownloadSize MD5/>
    <Delimit><Version>/<path>.zip  each file zipped alone (Delimit: Launcher, Client, Background)
and serves OUT, logging each request to OUT/requests.log.
The newest version of each product is announced; --client names an older current client
version, and then the newest one is announced as the background (next) version.
"""
import argparse, hashlib, http.server, io, os, shutil, sys, time, zipfile, zlib
from xml.sax.saxutils import quoteattr


def versions(folder):
    if not os.path.isdir(folder):
        return []
    return sorted(os.listdir(folder), key=lambda v: tuple(int(x) for x in v.split('.')))


def zipped(name, data):
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, 'w', zipfile.ZIP_DEFLATED) as z:
        z.writestr(name, data)
    return buf.getvalue()


def publish(src, out, name, version, delimits):
    """Zips each file of src below out/<delimit><version>/ and returns the manifest's bytes."""
    entries = []
    for root, _, files in os.walk(src):
        for f in sorted(files):
            path = os.path.join(root, f)
            rel = os.path.relpath(path, src).replace(os.sep, '/')
            data = open(path, 'rb').read()
            z = zipped(f, data)
            for d in delimits:
                target = os.path.join(out, d + version, rel + '.zip')
                os.makedirs(os.path.dirname(target), exist_ok=True)
                open(target, 'wb').write(z)
            stamp = time.strftime('%Y-%m-%dT%H:%M:%SZ', time.gmtime(os.path.getmtime(path)))
            entries.append('  <File Filename=%s Timestamp="%s" Size="%d" CRC="%08X" DownloadSize="%d" MD5="%s" />'
                           % (quoteattr(rel), stamp, len(data), zlib.crc32(data) & 0xffffffff, len(z),
                              hashlib.md5(data).hexdigest()))
    manifest = ('<?xml version="1.0" encoding="utf-8"?>\n<Manifest Name="%s" Version="%s">\n%s\n</Manifest>\n'
                % (name, version, '\n'.join(entries))).encode('utf-8')
    open(os.path.join(out, name + version + '.xml.zip'), 'wb').write(zipped(name + version + '.xml', manifest))
    return manifest


def build(data, out, client):
    shutil.rmtree(out, ignore_errors=True)
    os.makedirs(out)
    if os.path.isdir(os.path.join(data, 'www')):
        shutil.copytree(os.path.join(data, 'www'), out, dirs_exist_ok=True)
    announced = []
    launchers = versions(os.path.join(data, 'Launcher'))
    clients = versions(os.path.join(data, 'Client'))
    if launchers:
        announced.append(('Launcher', 'Launcher', launchers[-1], ['Launcher']))
    if clients:
        current = client or clients[-1]
        announced.append(('Client', 'Client', current, ['Client']))
        if current != clients[-1]:
            announced.append(('Background', 'Client', clients[-1], ['Client', 'Background']))
    lines = []
    for delimit, name, version, delimits in announced:
        manifest = publish(os.path.join(data, name, version), out, name, version, delimits)
        lines.append('  <%s Version="%s" Signature="%s" />' % (delimit, version, hashlib.sha256(manifest).hexdigest().upper()))
    open(os.path.join(out, 'Patches.xml'), 'w').write('<?xml version="1.0" encoding="utf-8"?>\n<Patches>\n%s\n</Patches>\n' % '\n'.join(lines))


def main():
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument('--data', required=True)
    p.add_argument('--out', required=True)
    p.add_argument('--port', type=int, default=8080)
    p.add_argument('--client', help='current client version (default: the newest)')
    a = p.parse_args()
    build(a.data, a.out, a.client)
    out = os.path.abspath(a.out)
    log = open(os.path.join(out, 'requests.log'), 'a', buffering=1)

    class Handler(http.server.SimpleHTTPRequestHandler):
        def __init__(self, *args, **kw):
            super().__init__(*args, directory=out, **kw)

        def log_message(self, fmt, *args):
            log.write('%s %s\n' % (self.command, self.path))

    server = http.server.ThreadingHTTPServer(('127.0.0.1', a.port), Handler)
    print('patch server on 127.0.0.1:%d serving %s' % (server.server_address[1], out), flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
