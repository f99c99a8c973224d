/*
 * Collects items from one or more RSS feeds, given as a ';'-separated list of URLs, into a single
 * list ordered newest first. Each feed is loaded through MyXmlReader, a plain XmlTextReader opened
 * on the URL. Each item of a feed becomes an RssItem, with a few HTML tags and entities stripped
 * from its title and summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Syndication;
using System.Xml;

namespace SimpleRss
{
        /// <summary>
        /// One feed entry. DateCreated holds the publish date converted to local time.
        /// </summary>
        public class RssItem
        {
            public string Title { get; set; }
            public string Description { get; set; }
            public DateTime DateCreated { get; set; }
            public string Link { get; set; }
            public RssItem(string t,string d,DateTime dt,string l)
            {
                Title = t;
                Description = d;
                DateCreated = dt;
                Link = l;
            }
        }

    /// <summary>
    /// Получение данных с сервера через RSS поток
    /// </summary>
    public class SimpleRss 
    {
        private readonly string _urlsString;
        public SimpleRss(string urls)
        {
            _urlsString = urls;
        }
        public  List<RssItem> GetData()
        {
            // For example, 'a;b' loads feed a and then feed b into the same list.
            var urls = _urlsString.Split(';');
            var list = new List<RssItem>();
            try
            {
                foreach (var s in urls)
                {
                    SyndicationFeed feed;
                    using (var reader = new MyXmlReader(s))
                        feed = SyndicationFeed.Load(reader);
                    var rssFormatter = feed.GetRss20Formatter();
                    foreach (var item in feed.Items)
                    {
                        // Removes <p>, <b> and their closing tags, turns &nbsp; into a space and
                        // turns &laquo; and &raquo; into guillemets. Other markup stays in the
                        // text.
                        string title = item.Title.Text.Replace("&nbsp;", " ").Replace("</p>", "").Replace("<p>", "").Replace("</b>", "").Replace("<b>", "").Replace("&laquo;", "«").Replace("&raquo;", "»");
                        string descr = item.Summary.Text.Replace("&nbsp;", " ").Replace("</p>", "").Replace("<p>", "").Replace("</b>", "").Replace("<b>", "").Replace("&laquo;", "«").Replace("&raquo;", "»");
                        // The item's first link is used as its Link.
                        list.Add(new RssItem(title, descr, item.PublishDate.LocalDateTime, item.Links[0].Uri.ToString()));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception stops the loop, for example a feed that fails to load or an item
                // without a summary or links. The items read up to that point are still returned,
                // sorted the same way as on success.
                if(ex != null && list.Count>0)
                    return list.OrderByDescending(x=>x.DateCreated).ToList();
            }

            return list.OrderByDescending(x => x.DateCreated).ToList();
        }
    }

    /// <summary>
    /// Чтение ленты по адресу для SyndicationFeed.Load
    /// </summary>
    public class MyXmlReader : XmlTextReader
    {
        public MyXmlReader(string url) : base(url)
        {
        }
    }
}
