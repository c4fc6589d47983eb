# Launches the FTP server that the app's FTP uploads go to, on this machine's port 21: Debian's
# pyftpdlib, with the code's two placeholder key pairs, write permission and one root folder.
# usage: /usr/bin/python3 tests/ftp_server.py ROOT_FOLDER
import os
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer


class Handler(FTPHandler):
    # FtpWebRequest asks SIZE without a TYPE, which pyftpdlib refuses in ASCII mode
    def ftp_SIZE(self, path):
        self._current_type = "i"
        return FTPHandler.ftp_SIZE(self, path)


root = sys.argv[1]
os.makedirs(root, exist_ok=True)
Handler.authorizer = DummyAuthorizer()
Handler.authorizer.add_user("FTP_USERNAME_PLACEHOLDER", "FTP_PASSWORD_PLACEHOLDER", root, perm="elradfmwMT")
Handler.authorizer.add_user("UPLOAD_USERNAME_PLACEHOLDER", "UPLOAD_PASSWORD_PLACEHOLDER", root, perm="elradfmwMT")
FTPServer(("127.0.0.1", 21), Handler).serve_forever()
