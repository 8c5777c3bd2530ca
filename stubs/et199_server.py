# Stand-in for the ET199 network server with one dongle: python3 et199_server.py ID PIN DIR
# A call is a line "CMD ID args" in hex, answered by "code bytes". The dongle's files live in DIR.
import os, socketserver, subprocess, sys

PORT = 18199
ID, PIN, ROOT = bytes.fromhex(sys.argv[1]), sys.argv[2].encode(), sys.argv[3]


class Dongle(socketserver.StreamRequestHandler):
    def handle(self):
        opened, cwd = False, ROOT
        for line in self.rfile:
            c, *a = line.decode().rstrip('\n').split(' ')
            a = [bytes.fromhex(x) for x in a]
            code, out = 0, b''
            if c == 'ENUM':
                out = ID
            elif a[0] != ID:
                code = 0xE0000010
            elif c == 'OPEN':
                opened = True
            elif not opened:
                code = 0xE0000011
            elif c == 'CLOSE':
                opened = False
            elif c == 'CD':
                d = os.path.join(ROOT, *a[1].decode().split('\\'))
                if os.path.isdir(d):
                    cwd = d
                else:
                    code = 0xE0000012
            elif c == 'PIN':
                code = 0 if a[1] == PIN else 0xE0000013
            elif c == 'EXEC':
                # The dongle's processor is not rebuilt: its file runs as a program here.
                f = os.path.join(cwd, a[1].decode())
                r = os.path.isfile(f) and subprocess.run([f], input=a[2], capture_output=True)
                if r and not r.returncode:
                    out = r.stdout
                else:
                    code = 0xE0000014
            self.wfile.write(b'%x %s\n' % (code, out.hex().encode()))


socketserver.TCPServer.allow_reuse_address = True
socketserver.TCPServer(('', PORT), Dongle).serve_forever()
