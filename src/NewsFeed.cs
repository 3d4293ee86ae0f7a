using System;
using System.Collections.Generic;
using System.Globalization;

namespace OtcLauncher
{
    /// <summary>One news entry as the server reports it.</summary>
    class NewsItem
    {
        public long      Id;
        public DateTime  Date;
        public string    Title = "";
        public string    Text  = "";
        public string    Author = "";
    }

    /// <summary>
    /// The news endpoint answers in the same JSON subset the manifest uses, so
    /// the same parser fits. One request gives everything the panel needs:
    /// news and the server's links.
    ///
    /// "error" in the answer means the call went through but the server refused
    /// it; its text is reported as it stands.
    /// </summary>
    class NewsFeed
    {
        /// <summary>
        /// Dates in the answer are Unix seconds.
        /// </summary>
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public string          Title    = "";
        public string          Website  = "";
        public string          Register = "";
        public string          Discord  = "";
        public List<NewsItem>  Items = new List<NewsItem>();

        /// <summary>
        /// Makes a single attempt with no retry, and every error propagates to the caller. Missing
        /// text fields become "". A missing or malformed "news" list leaves Items empty, and
        /// entries that are not objects are skipped.
        /// </summary>
        public static NewsFeed Fetch(string url)
        {
            // Same trick the manifest uses: a ticks counter that bypasses every
            // cache on the road.
            url += (url.IndexOf('?') >= 0 ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);

            string text = Http.GetString(url);

            object parsed;
            try { parsed = Json.Parse(text); }
            catch (FormatException) { throw new Exception("The news.php answer is not JSON (wrong address?)."); }

            var m = parsed as Dictionary<string, object>;
            if (m == null) throw new Exception("Zly format odpowiedzi serwera.");

            string err = Json.Str(m, "error", null);
            if (!string.IsNullOrEmpty(err)) throw new Exception(err);

            var feed = new NewsFeed();
            feed.Title    = Json.Str(m, "title", "");
            feed.Website  = Json.Str(m, "website", "");
            feed.Register = Json.Str(m, "register", "");
            feed.Discord  = Json.Str(m, "discord", "");

            object raw;
            if (m.TryGetValue("news", out raw) && raw is List<object>)
            {
                foreach (var o in (List<object>)raw)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    feed.Items.Add(new NewsItem
                    {
                        Id     = Json.Num(d, "id", 0),
                        Title  = Json.Str(d, "title", ""),
                        Text   = Json.Str(d, "text", ""),
                        Author = Json.Str(d, "author", ""),
                        Date   = Epoch.AddSeconds(Json.Num(d, "date", 0)).ToLocalTime(),
                    });
                }
            }
            return feed;
        }
    }
}
