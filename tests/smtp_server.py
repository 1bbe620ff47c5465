# Test SMTP server for SendEMail: aiosmtpd on 127.0.0.1 with STARTTLS at the old protocol level that Mono's client
# speaks, AUTH for one user, mail into a Maildir. Runs until its standard input closes.
# Arguments: port maildir certificate key user password
import ssl
import sys

from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult

port, folder, certificate, key, user, password = sys.argv[1:]
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.minimum_version = ssl.TLSVersion.TLSv1
context.set_ciphers("DEFAULT:@SECLEVEL=0")
context.load_cert_chain(certificate, key)


def authenticator(server, session, envelope, mechanism, auth_data):
    return AuthResult(success=auth_data.login.decode() == user and auth_data.password.decode() == password, handled=False)


controller = Controller(Mailbox(folder), hostname="127.0.0.1", port=int(port), tls_context=context,
                        require_starttls=True, authenticator=authenticator)
controller.start()
print("ready", flush=True)
sys.stdin.read()
controller.stop()
