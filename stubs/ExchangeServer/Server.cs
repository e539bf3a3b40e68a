// Stand-in for an Exchange server, which cannot be had here. It answers the plain text requests
// of the EWS client stand-in (stubs/Microsoft.Exchange.WebServices) at /EWS/Exchange.asmx.
// MAILBOXES holds one folder per mailbox, named by its SMTP address; below it each folder is a
// mail folder and each *.eml file a message. Folder and item ids are paths below MAILBOXES.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using MimeKit;

namespace ExchangeServer
{
    public class Server : IDisposable
    {
        private readonly string root;
        private readonly string password;
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Read flags live only in this dictionary, keyed by item id, so they are lost when the
        /// process ends and every message starts unread; Exchange keeps the read state with the
        /// item itself.
        /// </summary>
        private readonly Dictionary<string, bool> readFlags = new Dictionary<string, bool>();

        public Server(string mailboxes, int port, string password)
        {
            root = Path.GetFullPath(mailboxes);
            this.password = password;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        /// <summary>
        /// ExchangeServer.exe MAILBOXES PORT PASSWORD
        /// </summary>
        public static void Main(string[] args)
        {
            using (var server = new Server(args[0], int.Parse(args[1]), args[2]))
            {
                server.Start();
                Console.WriteLine($"Listening on http://127.0.0.1:{args[1]}/EWS/Exchange.asmx");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            listener.Start();
            new Thread(Run) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Run()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch
                {
                    return;
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            string text = "";
            string caller = Authenticate(context.Request.Headers["Authorization"]);
            if (context.Request.Url.AbsolutePath != "/EWS/Exchange.asmx")
                response.StatusCode = 404;
            else if (caller == null)
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"EWS\"");
            }
            else
            {
                try
                {
                    string request = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    text = string.Join("\n", Execute(caller, request.Split('\n')));
                }
                catch (Exception ex)
                {
                    response.StatusCode = 500;
                    text = ex.Message;
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        /// <summary>
        /// Basic authentication: the user name less "DOMAIN\" and "@..." is the local part of the
        /// caller's mailbox. Returns that mailbox, or null.
        /// </summary>
        private string Authenticate(string header)
        {
            if (header == null || !header.StartsWith("Basic ")) return null;
            string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(new[] { ':' }, 2);
            string user = pair[0].Substring(pair[0].LastIndexOf('\\') + 1).Split('@')[0];
            // Any user name whose local part matches a mailbox folder is accepted with the one
            // shared password, unlike Exchange, which checks each account's own credentials.
            if (pair.Length < 2 || pair[1] != password) return null;
            return FindMailbox(x => string.Equals(x.Split('@')[0], user, StringComparison.OrdinalIgnoreCase));
        }

        private string FindMailbox(Func<string, bool> match)
        {
            return Directory.GetDirectories(root).Select(Path.GetFileName).FirstOrDefault(match);
        }

        private IEnumerable<string> Execute(string caller, string[] request)
        {
            switch (request[0])
            {
                case "GetFolder":
                    return new[] { FolderRow(request[1].Length > 0 ? request[1] : WellKnown(request[2], request[3].Length > 0 ? request[3] : caller)) };
                case "FindFolders":
                    return Directory.GetDirectories(Full(request[1], true)).OrderBy(x => x).Select(x => FolderRow(Id(x)));
                case "FindItems":
                    return Directory.GetFiles(Full(request[1], true), "*.eml").OrderBy(x => x).Select(Id).Select(x => x + "\t" + IsRead(x));
                case "GetItem":
                    return new[] { request[1] + "\t" + IsRead(request[1]) + "\t" + Convert.ToBase64String(File.ReadAllBytes(Full(request[1], false))) };
                case "SetRead":
                    Full(request[1], false);
                    readFlags[request[1]] = bool.Parse(request[2]);
                    return new string[0];
                case "Move":
                    return new[] { Move(request[1], request[2]) };
                case "Delete":
                    return new[] { Move(request[1], WellKnown("DeletedItems", request[1].Split('/')[0])) };
                case "Send":
                    Send(caller, Convert.FromBase64String(request[1]));
                    return new string[0];
            }
            throw new InvalidOperationException($"Unknown operation {request[0]}.");
        }

        private string WellKnown(string name, string mailbox)
        {
            string address = FindMailbox(x => string.Equals(x, mailbox, StringComparison.OrdinalIgnoreCase));
            if (address == null) throw new InvalidOperationException($"The mailbox {mailbox} was not found.");
            switch (name)
            {
                // Only these four well-known names resolve here, and Root and MsgFolderRoot both
                // give the mailbox folder; Exchange knows many more well-known folders and keeps
                // MsgFolderRoot as a folder below Root.
                case "Root":
                case "MsgFolderRoot":
                    return address;
                case "Inbox":
                    return address + "/Inbox";
                case "DeletedItems":
                    Directory.CreateDirectory(Path.Combine(root, address, "Deleted Items"));
                    return address + "/Deleted Items";
            }
            throw new InvalidOperationException($"The folder {name} was not found.");
        }

        private string Full(string id, bool folder)
        {
            string path = Path.Combine(root, id);
            if (folder ? Directory.Exists(path) : File.Exists(path)) return path;
            throw new InvalidOperationException($"The {(folder ? "folder" : "item")} {id} was not found.");
        }

        private string Id(string path)
        {
            return path.Substring(root.Length + 1).Replace('\\', '/');
        }

        private string FolderRow(string id)
        {
            string path = Full(id, true);
            return $"{id}\t{Path.GetFileName(path)}\t{Directory.GetFiles(path, "*.eml").Length}";
        }

        private bool IsRead(string id)
        {
            bool read;
            return readFlags.TryGetValue(id, out read) && read;
        }

        /// <summary>
        /// A moved item gets a new id and keeps its read flag.
        /// </summary>
        private string Move(string id, string folderId)
        {
            string source = Full(id, false);
            string target = Unique(Full(folderId, true), Path.GetFileName(source));
            File.Move(source, target);
            string newId = Id(target);
            readFlags[newId] = IsRead(id);
            readFlags.Remove(id);
            return newId;
        }

        private static string Unique(string folder, string fileName)
        {
            string path = Path.Combine(folder, fileName);
            for (int n = 1; File.Exists(path); n++)
                path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(fileName)}-{n}{Path.GetExtension(fileName)}");
            return path;
        }

        /// <summary>
        /// Sets From to the caller and puts a copy into the Inbox of each To and Cc recipient that
        /// has a mailbox here.
        /// </summary>
        private void Send(string caller, byte[] mime)
        {
            MimeMessage message = MimeMessage.Load(new MemoryStream(mime));
            message.From.Clear();
            message.From.Add(new MailboxAddress("", caller));
            foreach (MailboxAddress recipient in message.To.Mailboxes.Concat(message.Cc.Mailboxes))
            {
                string address = FindMailbox(x => string.Equals(x, recipient.Address, StringComparison.OrdinalIgnoreCase));
                // A recipient without a mailbox folder here is skipped; Exchange would route the
                // message onward or return a non-delivery report.
                if (address == null) continue;
                string inbox = Path.Combine(root, address, "Inbox");
                Directory.CreateDirectory(inbox);
                message.WriteTo(Unique(inbox, DateTime.UtcNow.Ticks + ".eml"));
            }
        }
    }
}
