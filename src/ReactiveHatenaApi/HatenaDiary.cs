using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Belvetra.FutonWriter.ReactiveHatenaApi
{
    /// <summary>
    /// The diary's AtomPub client. Each call makes its request on the thread pool and ends in
    /// OnError when the request fails.
    /// </summary>
    public class HatenaDiary
    {
        private static readonly XNamespace Atom = "http://purl.org/atom/ns#";
        private static readonly XNamespace App = "http://www.w3.org/2007/app";
        private static readonly XNamespace Hatena = "http://www.hatena.ne.jp/info/xmlns#";

        public string UserName { get; set; }
        public string Password { get; set; }

        public IObservable<DiaryEntry> GetEntrys(int page)
        {
            return this.Request("GET", "blog?page=" + page, null);
        }

        public IObservable<DiaryEntry> GetDrafts(int page)
        {
            return this.Request("GET", "draft?page=" + page, null);
        }

        public IObservable<DiaryEntry> GetEntry(string dateId)
        {
            return this.Request("GET", "blog/" + dateId, null);
        }

        public IObservable<DiaryEntry> GetDraft(string dateId)
        {
            return this.Request("GET", "draft/" + dateId, null);
        }

        public IObservable<DiaryEntry> PostEntry(string title, string content, DateTime? updated)
        {
            return this.Request("POST", "blog", CreateEntry(title, content, updated));
        }

        public IObservable<DiaryEntry> EditEntry(string dateId, string title, string content, DateTime? updated)
        {
            return this.Request("PUT", "blog/" + dateId, CreateEntry(title, content, updated));
        }

        public IObservable<DiaryEntry> PostDraft(string title, string content, DateTime? updated)
        {
            return this.Request("POST", "draft", CreateEntry(title, content, updated));
        }

        public IObservable<DiaryEntry> EditDraft(string dateId, string title, string content, DateTime? updated)
        {
            return this.Request("PUT", "draft/" + dateId, CreateEntry(title, content, updated));
        }

        private static XElement CreateEntry(string title, string content, DateTime? updated)
        {
            return new XElement(Atom + "entry",
                new XElement(Atom + "title", title),
                new XElement(Atom + "content", new XAttribute("type", "text/plain"), content),
                updated == null ? null : new XElement(Atom + "updated", updated.Value));
        }

        /// <summary>
        /// The base address is HATENA_DIARY_URI when it is set.
        /// </summary>
        private IObservable<DiaryEntry> Request(string method, string path, XElement body)
        {
            var uri = (Environment.GetEnvironmentVariable("HATENA_DIARY_URI") ?? "http://d.hatena.ne.jp/") + this.UserName + "/atom/" + path;
            return Observable.Start(() =>
            {
                using (var client = new WebClient() { Encoding = Encoding.UTF8 })
                {
                    client.Headers["X-WSSE"] = this.CreateWsseToken();
                    if (body == null)
                        return ParseEntrys(client.DownloadString(uri));
                    client.Headers[HttpRequestHeader.ContentType] = "application/atom+xml";
                    return ParseEntrys(client.UploadString(uri, method, body.ToString()));
                }
            }).SelectMany(entrys => entrys);
        }

        private string CreateWsseToken()
        {
            var nonce = new byte[20];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(nonce);
            var created = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            byte[] digest;
            using (var sha1 = SHA1.Create())
                digest = sha1.ComputeHash(nonce.Concat(Encoding.UTF8.GetBytes(created + this.Password)).ToArray());
            return string.Format("UsernameToken Username=\"{0}\", PasswordDigest=\"{1}\", Nonce=\"{2}\", Created=\"{3}\"",
                this.UserName, Convert.ToBase64String(digest), Convert.ToBase64String(nonce), created);
        }

        /// <summary>
        /// Reads a single entry, or the entries of a feed, which carry the feed's title as the
        /// diary's title.
        /// </summary>
        private static IEnumerable<DiaryEntry> ParseEntrys(string xml)
        {
            var root = XElement.Parse(xml);
            if (root.Name != Atom + "feed")
                return new[] { ParseEntry(root, null) };
            var blogTitle = (string)root.Element(Atom + "title");
            return root.Elements(Atom + "entry").Select(e => ParseEntry(e, blogTitle)).ToArray();
        }

        private static DiaryEntry ParseEntry(XElement entry, string blogTitle)
        {
            var edit = GetLink(entry, "edit");
            var kind = edit.Contains("/atom/blog/") ? "/atom/blog/" : "/atom/draft/";
            return new DiaryEntry()
            {
                DateId = edit.Substring(edit.IndexOf(kind) + kind.Length),
                Title = (string)entry.Element(Atom + "title"),
                Content = (string)entry.Element(Atom + "content"),
                HatenaSyntax = (string)entry.Element(Hatena + "syntax"),
                Edited = (DateTime)entry.Element(App + "edited"),
                BlogPageUri = GetLink(entry, "alternate"),
                BlogTitle = blogTitle
            };
        }

        private static string GetLink(XElement entry, string rel)
        {
            return entry.Elements(Atom + "link").Where(l => (string)l.Attribute("rel") == rel).Select(l => (string)l.Attribute("href")).FirstOrDefault();
        }
    }
}
