/*
 * Starts a private Dovecot IMAP server on a free loopback port, keeping its config, password file,
 * mail store, sockets and log in one temporary folder. The constructor writes these files,
 * launches dovecot, and polls the port until a TCP connection succeeds. Dispose stops the daemon
 * through doveadm with the same config, then deletes the folder. SmtpServer reuses FreePort.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Security.Tests
{
    // Debian's Dovecot on 127.0.0.1, run as root from a config of its own, with one user "user" / "password".
    public sealed class DovecotServer : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so the port is known by the time the
        /// config is written.
        /// </summary>
        public readonly int Port = FreePort();
        private readonly String dir = Path.Combine(Path.GetTempPath(), "dovecot-" + Guid.NewGuid().ToString("N"));
        private readonly String config;

        public DovecotServer()
        {
            config = Path.Combine(dir, "dovecot.conf");
            Directory.CreateDirectory(Path.Combine(dir, "mail"));
            // The userdb section gives every user nobody:nogroup as uid and gid, so the mail
            // folder has to belong to them.
            Run("chown", "nobody:nogroup " + Path.Combine(dir, "mail"));
            // One passwd-file entry in the PLAIN scheme, matching the scheme= passed to the
            // passdb.
            File.WriteAllText(Path.Combine(dir, "passwd"), "user:{PLAIN}password::::::\n");
            // The config turns TLS off, allows plaintext login, and removes the delay after a
            // failed login, which keeps the wrong-password test quick. Port 0 turns the imaps
            // listener off, and %u puts each user's maildir under mail/<user>.
            File.WriteAllText(config, String.Join("\n",
                "protocols = imap", "listen = 127.0.0.1", "base_dir = " + dir + "/run", "log_path = " + dir + "/log",
                "ssl = no", "auth_failure_delay = 0", "disable_plaintext_auth = no", "auth_mechanisms = plain login", "first_valid_uid = 1",
                "mail_location = maildir:" + dir + "/mail/%u",
                "passdb {", "driver = passwd-file", "args = scheme=PLAIN " + dir + "/passwd", "}",
                "userdb {", "driver = static", "args = uid=nobody gid=nogroup home=" + dir + "/mail/%u", "}",
                "service imap-login {", "inet_listener imap {", "address = 127.0.0.1", "port = " + Port, "}",
                "inet_listener imaps {", "port = 0", "}", "}", ""));
            // The dovecot command returns once the server starts, so readiness is checked
            // separately below.
            Run("dovecot", "-c " + config);
            // Up to 100 tries, 100 ms apart, about ten seconds in all, before giving up with the
            // server's log.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new Exception("Dovecot did not start: " + File.ReadAllText(dir + "/log"));
        }

        public void Dispose()
        {
            Run("doveadm", "-c " + config + " stop");
            Directory.Delete(dir, true);
        }

        internal static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void Run(String file, String arguments)
        {
            // Waits for the command and throws, naming it and its arguments, on any nonzero exit
            // code.
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new Exception(file + " " + arguments + " exited with " + process.ExitCode);
            }
        }
    }
}
