/*
 * Writes a two-item RSS file to a uniquely named temp path and reads it through SimpleRss.GetData.
 * It checks that items come back newest first, with HTML tags and entities removed from title and
 * description.
 */
using System;
using System.IO;
using Xunit;

namespace RfidStation.Tests
{
    public class SimpleRssTests
    {
        [Fact]
        public void GetDataReadsFeedNewestFirstWithoutMarkup()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            // The older item is written first, so the newest-first order asserted below is not
            // simply file order.
            File.WriteAllText(path, @"<?xml version=""1.0"" encoding=""utf-8""?>
<rss version=""2.0""><channel><title>News</title><link>http://localhost/</link><description>d</description>
<item><title>Old</title><link>http://localhost/1</link><description>&lt;p&gt;First&amp;nbsp;item&lt;/p&gt;</description><pubDate>Mon, 01 Jan 2024 10:00:00 GMT</pubDate></item>
<item><title>&lt;b&gt;New&lt;/b&gt;</title><link>http://localhost/2</link><description>Second</description><pubDate>Tue, 02 Jan 2024 10:00:00 GMT</pubDate></item>
</channel></rss>");
            try
            {
                var items = new SimpleRss.SimpleRss(path).GetData();

                Assert.Equal(2, items.Count);
                Assert.Equal("New", items[0].Title);
                Assert.Equal("http://localhost/2", items[0].Link);
                // The encoded p tags disappear and &nbsp; becomes a plain space.
                Assert.Equal("First item", items[1].Description);
                Assert.True(items[0].DateCreated > items[1].DateCreated);
            }
            finally
            {
                // Placed in finally so the temp file is removed even when an assertion throws.
                File.Delete(path);
            }
        }
    }
}
