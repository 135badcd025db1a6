#!/usr/bin/python3
"""Starts Debian's real FTP server, pyftpdlib (python3-pyftpdlib), for GhostSplit's NetworkForm.

    /usr/bin/python3 stubs/ftp_server.py USER PASSWORD PORT FOLDER [CERT.pem]

Listens on 127.0.0.1 and gives USER full rights on FOLDER. With a PEM file holding certificate
and key it speaks explicit TLS (FTPS, pyftpdlib's TLS_FTPHandler, needs python3-openssl).
"""
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer

user, password, port, folder = sys.argv[1:5]
handler = FTPHandler
if len(sys.argv) > 5:
    handler = TLS_FTPHandler
    handler.certfile = sys.argv[5]
handler.authorizer = DummyAuthorizer()
handler.authorizer.add_user(user, password, folder, perm="elradfmwMT")
FTPServer(("127.0.0.1", int(port)), handler).serve_forever()
