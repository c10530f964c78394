"""Starts a real FTPS server (pyftpdlib, explicit AUTH TLS) on 127.0.0.1 for the tests and the example.

Usage: /usr/bin/python3 tests/ftps_server.py PORT USER PASSWORD ROOT
The self-signed certificate is made at start, in a temporary folder.
"""
import os
import sys
import tempfile

from OpenSSL import crypto
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import TLS_FTPHandler
from pyftpdlib.servers import FTPServer

port, user, password, root = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]

key = crypto.PKey()
key.generate_key(crypto.TYPE_RSA, 2048)
cert = crypto.X509()
cert.get_subject().CN = "localhost"
cert.set_serial_number(1)
cert.gmtime_adj_notBefore(0)
cert.gmtime_adj_notAfter(86400)
cert.set_issuer(cert.get_subject())
cert.set_pubkey(key)
cert.sign(key, "sha256")
certfile = os.path.join(tempfile.mkdtemp(), "server.pem")
with open(certfile, "wb") as f:
    f.write(crypto.dump_privatekey(crypto.FILETYPE_PEM, key) + crypto.dump_certificate(crypto.FILETYPE_PEM, cert))

authorizer = DummyAuthorizer()
authorizer.add_user(user, password, root, perm="elradfmwMT")
TLS_FTPHandler.authorizer = authorizer
TLS_FTPHandler.certfile = certfile
FTPServer(("127.0.0.1", port), TLS_FTPHandler).serve_forever()
