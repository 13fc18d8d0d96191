#!/usr/bin/env python3
# Stand-in for the Codex release server: serves on 127.0.0.1 the archive that the setup program
# downloads, codex-x86_64-pc-windows-msvc.exe.tar.gz, holding one codex.exe: the stand-in built
# from stubs/codex.cs with mcs.
# Usage: release-server.py PORT [FILE]   (FILE, when given, is packed instead of codex.exe)
import io, os, subprocess, sys, tarfile, tempfile
from http.server import BaseHTTPRequestHandler, HTTPServer

ARCHIVE = '/codex-x86_64-pc-windows-msvc.exe.tar.gz'


def pack(path, name):
    buf = io.BytesIO()
    with tarfile.open(fileobj=buf, mode='w:gz') as tar:
        tar.add(path, arcname=name)
    return buf.getvalue()


if len(sys.argv) > 2:
    body = pack(sys.argv[2], os.path.basename(sys.argv[2]))
else:
    with tempfile.TemporaryDirectory() as tmp:
        exe = os.path.join(tmp, 'codex.exe')
        source = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'codex.cs')
        subprocess.run(['mcs', '-nologo', '-out:' + exe, source], check=True)
        body = pack(exe, 'codex.exe')


class Release(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path != ARCHIVE:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header('Content-Type', 'application/gzip')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(('127.0.0.1', int(sys.argv[1])), Release).serve_forever()
