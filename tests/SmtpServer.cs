/*
 * Runs smtp_server.py under python3 as a TLS SMTP server on a free port; it writes into Maildir
 * and accepts the given user and password. The constructor makes a one-day self-signed key pair
 * with openssl, then blocks until the script's first output line is ready. Dispose closes the
 * script's standard input and waits for it to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace Security.Tests
{
    // smtp_server.py under Debian's python3, with a self-signed certificate that this process trusts.
    public sealed class SmtpServer : IDisposable
    {
        public readonly int Port = DovecotServer.FreePort();
        public readonly String Maildir;
        private readonly Process process;

        public SmtpServer(String dir, String user, String password)
        {
            Maildir = Path.Combine(dir, "maildir");
            String certificate = Path.Combine(dir, "smtp.crt"), key = Path.Combine(dir, "smtp.key");
            Process.Start(new ProcessStartInfo("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 -keyout " + key + " -out " + certificate) { UseShellExecute = false, RedirectStandardError = true }).WaitForExit();
            // This callback accepts every server certificate for ServicePointManager-based
            // connections across the whole process, not just this server's.
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => true;
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3", String.Join(" ", "smtp_server.py", Port, Maildir, certificate, key, user, password)) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            if (process.StandardOutput.ReadLine() != "ready")
                throw new Exception("The SMTP server did not start.");
        }

        public void Dispose()
        {
            process.StandardInput.Close();
            process.WaitForExit();
        }
    }
}
