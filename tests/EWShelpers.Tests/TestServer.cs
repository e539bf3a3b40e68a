/*
 * Gives each test its own on-disk mail store and a running ExchangeServer.Server over it, removing
 * both on Dispose. Tests write .eml files with Add, often built by Mail, and get a logged-in
 * ClassMain from Connect.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using EWShelpers;
using Xunit;

namespace EWShelpers.Tests
{
    /// <summary>
    /// A fresh mailbox folder in a temp directory, served in-process on a free 127.0.0.1 port.
    /// The caller's own mailbox is user@example.test.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public readonly string Url;
        private readonly ExchangeServer.Server server;

        public TestServer()
        {
            // Binding port 0 lets the OS pick a free port, which is read back and released so the
            // server can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            Directory.CreateDirectory(Path.Combine(Root, "user@example.test", "Inbox"));
            server = new ExchangeServer.Server(Root, port, "secret");
            server.Start();
        }

        /// <summary>
        /// Writes a message file below a mailbox, e.g. "user@example.test/Inbox/1.eml".
        /// </summary>
        public string Add(string path, string eml)
        {
            string file = Path.Combine(Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Line endings are first folded to LF so existing CRLF pairs are not doubled, then all
            // become CRLF.
            File.WriteAllText(file, eml.Replace("\r\n", "\n").Replace("\n", "\r\n"));
            return file;
        }

        public static string Mail(string subject, string from = "anna@example.test", string to = "user@example.test")
        {
            // A fresh Message-Id per call gives otherwise identical messages distinct IDs.
            return $"From: {from}\nTo: {to}\nSubject: {subject}\nMessage-Id: <{Guid.NewGuid():N}@example.test>\n\n{subject} text\n";
        }

        public ClassMain Connect()
        {
            var main = new ClassMain();
            // Uses the password the server was started with; any non-empty return fails the test.
            Assert.Equal("", main.Initialize("Exchange2013_SP1", Url, "", "user", "secret"));
            return main;
        }

        public void Dispose()
        {
            // The server is disposed before its folder tree is deleted.
            server.Dispose();
            Directory.Delete(Root, true);
        }
    }
}
