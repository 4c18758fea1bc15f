// Stands in for the Hatena Diary service, which is gone: the AtomPub of one user's blog and
// drafts, kept in memory. It renders no Hatena syntax.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace HatenaDiaryServer
{
    public class DiaryServer : IDisposable
    {
        private static readonly XNamespace Atom = "http://purl.org/atom/ns#";
        private static readonly XNamespace App = "http://www.w3.org/2007/app";
        private static readonly XNamespace Hatena = "http://www.hatena.ne.jp/info/xmlns#";

        private class Entry
        {
            public string Id;
            public string Title;
            public string Source;
            public DateTime Updated;
            public DateTime Edited;
        }

        private readonly string userName;
        private readonly string password;
        private readonly Dictionary<string, List<Entry>> collections = new Dictionary<string, List<Entry>>()
        {
            { "blog", new List<Entry>() },
            { "draft", new List<Entry>() }
        };
        private readonly HttpListener listener = new HttpListener();
        private long lastId;
        private string prefix;

        public DiaryServer(string userName, string password)
        {
            this.userName = userName;
            this.password = password;
        }

        public static void Main(string[] args)
        {
            new DiaryServer(args[1], args[2]).Start(args[0]);
            Console.WriteLine("Listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// A prefix on a free port of this machine, for a server started in-process.
        /// </summary>
        public static string FreePrefix()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return "http://localhost:" + port + "/";
        }

        /// <summary>
        /// Answers the requests one at a time on a background thread.
        /// </summary>
        public void Start(string prefix)
        {
            this.prefix = prefix;
            this.listener.Prefixes.Add(prefix);
            this.listener.Start();
            new Thread(() =>
            {
                while (this.listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = this.listener.GetContext();
                    }
                    catch (HttpListenerException)
                    {
                        return;
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                    using (var response = context.Response)
                    {
                        // Mono's client now and then fails on a kept-alive connection, so each answer
                        // closes its own.
                        response.KeepAlive = false;
                        this.Answer(context.Request, response);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            this.listener.Close();
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            // {user}/atom/{blog|draft}, or a member below it: blog/{yyyyMMdd}/{id}, draft/{id}.
            var match = Regex.Match(request.Url.AbsolutePath, "^/([^/]+)/atom/(blog|draft)(?:/(.+))?$");
            if (!match.Success || match.Groups[1].Value != this.userName)
            {
                response.StatusCode = 404;
                return;
            }
            if (!this.Authenticate(request.Headers["X-WSSE"]))
            {
                response.StatusCode = 401;
                return;
            }
            var kind = match.Groups[2].Value;
            var entrys = this.collections[kind];
            XElement answer;
            if (!match.Groups[3].Success)
            {
                if (request.HttpMethod == "POST")
                {
                    var now = DateTime.Now;
                    var id = (++this.lastId).ToString();
                    var entry = new Entry() { Id = kind == "blog" ? now.ToString("yyyyMMdd") + "/" + id : id, Edited = now, Updated = now };
                    Read(request, entry);
                    entrys.Add(entry);
                    response.StatusCode = 201;
                    answer = this.ToXml(kind, entry, true);
                }
                else
                {
                    int page;
                    if (!int.TryParse(request.QueryString["page"], out page) || page < 1)
                        page = 1;
                    answer = new XElement(Atom + "feed",
                        new XElement(Atom + "title", this.userName + "の日記"),
                        Enumerable.Reverse(entrys).Skip((page - 1) * 10).Take(10).Select(e => this.ToXml(kind, e, false)));
                }
            }
            else
            {
                var entry = entrys.FirstOrDefault(e => e.Id == match.Groups[3].Value);
                if (entry == null)
                {
                    response.StatusCode = 404;
                    return;
                }
                if (request.HttpMethod == "PUT")
                {
                    entry.Edited = DateTime.Now;
                    Read(request, entry);
                }
                answer = this.ToXml(kind, entry, true);
            }
            var body = Encoding.UTF8.GetBytes(answer.ToString());
            response.ContentType = "application/atom+xml; charset=utf-8";
            response.OutputStream.Write(body, 0, body.Length);
        }

        /// <summary>
        /// PasswordDigest must be base64(SHA-1(nonce bytes + Created + password)).
        /// </summary>
        private bool Authenticate(string wsse)
        {
            if (wsse == null)
                return false;
            var token = Regex.Matches(wsse, "(\\w+)=\"([^\"]*)\"").Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            string user, digest, nonce, created;
            if (!token.TryGetValue("Username", out user) || !token.TryGetValue("PasswordDigest", out digest)
                || !token.TryGetValue("Nonce", out nonce) || !token.TryGetValue("Created", out created) || user != this.userName)
                return false;
            try
            {
                using (var sha1 = SHA1.Create())
                    return digest == Convert.ToBase64String(sha1.ComputeHash(Convert.FromBase64String(nonce).Concat(Encoding.UTF8.GetBytes(created + this.password)).ToArray()));
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static void Read(HttpListenerRequest request, Entry entry)
        {
            XElement posted;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                posted = XElement.Parse(reader.ReadToEnd());
            entry.Title = (string)posted.Element(Atom + "title");
            entry.Source = (string)posted.Element(Atom + "content");
            entry.Updated = (DateTime?)posted.Element(Atom + "updated") ?? entry.Updated;
        }

        /// <summary>
        /// A blog entry's content is its source HTML-escaped inside a paragraph; a draft's is its
        /// source. Only a single entry carries hatena:syntax.
        /// </summary>
        private XElement ToXml(string kind, Entry entry, bool withSyntax)
        {
            var member = this.prefix + this.userName + "/atom/" + kind + "/" + entry.Id;
            return new XElement(Atom + "entry",
                new XAttribute(XNamespace.Xmlns + "app", App),
                new XAttribute(XNamespace.Xmlns + "hatena", Hatena),
                new XElement(Atom + "title", entry.Title),
                new XElement(Atom + "updated", entry.Updated),
                new XElement(App + "edited", entry.Edited),
                new XElement(Atom + "link", new XAttribute("rel", "edit"), new XAttribute("href", member)),
                kind == "blog" ? new XElement(Atom + "link", new XAttribute("rel", "alternate"), new XAttribute("href", this.prefix + this.userName + "/" + entry.Id)) : null,
                new XElement(Atom + "content", new XAttribute("type", kind == "blog" ? "text/html" : "text/plain"),
                    kind == "blog" ? "<p>" + System.Security.SecurityElement.Escape(entry.Source) + "</p>" : entry.Source),
                withSyntax ? new XElement(Hatena + "syntax", entry.Source) : null);
        }
    }
}
