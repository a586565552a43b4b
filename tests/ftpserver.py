# The tests' FTP server: Debian's pyftpdlib on 127.0.0.1. Usage: ftpserver.py <port> <folder>
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer

port, folder = int(sys.argv[1]), sys.argv[2]
authorizer = DummyAuthorizer()
authorizer.add_user("user", "12345", folder, perm="elradfmwMT")
# The library logs in as "Anonymous" when no user name is given, and pyftpdlib's own anonymous
# login takes the lower-case name only.
authorizer.add_user("Anonymous", "", folder, perm="elradfmwMT")
FTPHandler.authorizer = authorizer
FTPServer(("127.0.0.1", port), FTPHandler).serve_forever()
