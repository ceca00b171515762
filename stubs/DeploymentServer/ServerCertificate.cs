// Stand-in for the deployment server's HTTPS binding certificate. Under Mono an HttpListener serves
// https://IP:PORT/ with the certificate and key it finds as PORT.cer and PORT.pvk in
// <ApplicationData>/.mono/httplistener. One self-signed certificate for 127.0.0.1 is made with openssl
// on the first start and kept in <ApplicationData>/DeploymentServer (made again while a value of its key
// is shorter than its field, which Mono's TLS cannot load); each start adds it to the user's
// Mono trust store (cert-sync --user), so the IDE's clients check it as any other, and copies it for
// its port.
using System;
using System.Diagnostics;
using System.IO;

namespace DeploymentServer
{
    internal static class ServerCertificate
    {
        private static readonly string ApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        private static readonly string Folder = Path.Combine(ApplicationData, "DeploymentServer");

        private static readonly string ListenerFolder = Path.Combine(ApplicationData, ".mono", "httplistener");

        public static void Install(int port)
        {
            var pem = Path.Combine(Folder, "certificate.pem");
            var cer = Path.Combine(Folder, "certificate.cer");
            var pvk = Path.Combine(Folder, "certificate.pvk");
            while (!File.Exists(cer) || !File.Exists(pvk) || !FillsItsFields(pvk))
            {
                Directory.CreateDirectory(Folder);
                var key = Path.Combine(Folder, "key.pem");
                Run("openssl", "req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost"
                    + " -keyout \"" + key + "\" -out \"" + pem + "\"");
                Run("openssl", "rsa -in \"" + key + "\" -outform PVK -pvk-none -out \"" + pvk + "\"");
                Run("openssl", "x509 -in \"" + pem + "\" -outform DER -out \"" + cer + "\"");
                File.Delete(key);
            }

            Run("cert-sync", "--quiet --user \"" + pem + "\"");
            Directory.CreateDirectory(ListenerFolder);
            File.Copy(cer, Path.Combine(ListenerFolder, port + ".cer"), true);
            File.Copy(pvk, Path.Combine(ListenerFolder, port + ".pvk"), true);
        }

        public static void Remove(int port)
        {
            File.Delete(Path.Combine(ListenerFolder, port + ".cer"));
            File.Delete(Path.Combine(ListenerFolder, port + ".pvk"));
        }

        // The key blob after the 24-byte file header: an 8-byte blob header, "RSA2", the bit length and the
        // exponent, then the modulus, P, Q, DP, DQ, InverseQ and D, each stored least significant byte first.
        private static bool FillsItsFields(string pvk)
        {
            var blob = File.ReadAllBytes(pvk);
            int bytes = BitConverter.ToInt32(blob, 36) / 8, end = 44 + bytes;
            foreach (var length in new[] { bytes / 2, bytes / 2, bytes / 2, bytes / 2, bytes / 2, bytes })
            {
                end += length;
                if (blob[end - 1] == 0)
                {
                    return false;
                }
            }

            return true;
        }

        private static void Run(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(program + " " + arguments + ": " + error.Result);
                }
            }
        }
    }
}
