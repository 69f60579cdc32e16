/*
 * Regenerates a show's RSS feed from scratch each time. Write gathers the episode records in the
 * show folder, keeps those whose MP3 is present, sorts them newest first and passes them to Build,
 * which produces the whole XML text. Url turns a show name and a file name into the public address
 * used for the self link, the artwork and each enclosure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;

namespace IaxTest
{
    /// <summary>
    /// The show's subscription page: an RSS 2.0 feed with the iTunes podcast tags,
    /// built over the show's folder of episodes. One per show: the show folder's
    /// podcast.xml, and its addresses are where the episodes will live once
    /// the folder sits under the address set in Settings.
    /// </summary>
    public static class PodcastFeed
    {
        /// <summary>Where the folder's files will be on the website (base trailing slash removed).</summary>
        public static string Url(RecordingSettings o, string show, string file) =>
            o.BaseUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(RecordingSettings.SafeName(show)) + "/" + Uri.EscapeDataString(file);

        public static string FeedFileName => "podcast.xml";

        /// <summary>Write the folder's podcast.xml (its episodes' info files are the only source) and return its path.</summary>
        public static string Write(RecordingSettings o, string show, string folder, string author = "")
        {
            // Records that fail to load, have no MP3 name or whose MP3 is gone from the folder are
            // dropped, so the feed lists only files that exist; the descending Started order makes
            // eps[0] the newest.
            var eps = Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.json").Select(RecordingInfo.Load)
                    .Where(e => e != null && e!.Mp3.Length > 0 && File.Exists(Path.Combine(folder, e.Mp3)))
                    .Select(e => e!).OrderByDescending(e => e.Started).ToList()
                : new List<RecordingInfo>();
            string path = Path.Combine(folder, FeedFileName);
            // Without a given author, the first non-empty callsign among the newest-first episodes
            // goes to AuthorFor, or an empty string if none has one.
            if (author.Length == 0)
                author = o.AuthorFor(eps.Select(e => e.Callsign).FirstOrDefault(c => c.Length > 0) ?? "");
            // The file is written as UTF-8 without a byte-order mark, matching the encoding the
            // XML declaration names.
            File.WriteAllText(path, Build(o, show, eps, author), new UTF8Encoding(false));
            return path;
        }

        public static string Build(RecordingSettings o, string show, IReadOnlyList<RecordingInfo> eps, string author = "")
        {
            static string X(string s) => SecurityElement.Escape(s) ?? "";  // &, <, >, quotes for XML
            // Build repeats the author fallback, so a direct call gets the same author as a call
            // through Write.
            if (author.Length == 0)
                author = o.AuthorFor(eps.Select(e => e.Callsign).FirstOrDefault(c => c.Length > 0) ?? "");
            string desc = o.DescriptionFor(author);
            string site = o.Website.Trim();
            string feed = Url(o, show, FeedFileName);
            // The artwork address uses the same lower-cased name PodcastMaker copies the cover to,
            // "artwork" plus the extension; with no artwork setting no image tags are written.
            string art = o.Artwork.Trim().Length > 0
                ? Url(o, show, "artwork" + Path.GetExtension(o.Artwork).ToLowerInvariant()) : "";

            var x = new StringBuilder();
            x.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            x.AppendLine("<rss version=\"2.0\" xmlns:itunes=\"http://www.itunes.com/dtds/podcast-1.0.dtd\" xmlns:atom=\"http://www.w3.org/2005/Atom\">");
            x.AppendLine("<channel>");
            x.AppendLine($"  <title>{X(show)}</title>");
            if (site.Length > 0) x.AppendLine($"  <link>{X(site)}</link>");
            x.AppendLine($"  <atom:link href=\"{X(feed)}\" rel=\"self\" type=\"application/rss+xml\"/>");
            x.AppendLine("  <language>en-us</language>");
            x.AppendLine($"  <description>{X(desc)}</description>");
            if (author.Length > 0) x.AppendLine($"  <itunes:author>{X(author)}</itunes:author>");
            x.AppendLine($"  <itunes:summary>{X(desc)}</itunes:summary>");
            if (o.Email.Trim().Length > 0)
                x.AppendLine($"  <itunes:owner><itunes:name>{X(author)}</itunes:name><itunes:email>{X(o.Email.Trim())}</itunes:email></itunes:owner>");
            if (art.Length > 0)
            {
                x.AppendLine($"  <itunes:image href=\"{X(art)}\"/>");
                // The image link falls back to BaseUrl when no website is set.
                x.AppendLine($"  <image><url>{X(art)}</url><title>{X(show)}</title><link>{X(site.Length > 0 ? site : o.BaseUrl)}</link></image>");
            }
            x.AppendLine(o.Subcategory.Trim().Length > 0
                ? $"  <itunes:category text=\"{X(o.Category)}\"><itunes:category text=\"{X(o.Subcategory)}\"/></itunes:category>"
                : $"  <itunes:category text=\"{X(o.Category)}\"/>");
            x.AppendLine("  <itunes:explicit>false</itunes:explicit>");
            x.AppendLine("  <itunes:type>episodic</itunes:type>");
            if (eps.Count > 0)
                x.AppendLine($"  <lastBuildDate>{eps[0].Started.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture)}</lastBuildDate>");
            foreach (var e in eps)
            {
                string url = Url(o, show, e.Mp3);
                string title = e.Title.Length > 0 ? e.Title : e.DefaultTitle();
                // The fallback description matches the MP3 comment PodcastMaker writes, except
                // that no website is added.
                string desc2 = e.Description.Length > 0 ? e.Description
                    : $"{show}, recorded from AllStarLink node {e.Node}" + (author.Length > 0 ? $" by {author}" : "") + ".";
                x.AppendLine("  <item>");
                x.AppendLine($"    <title>{X(title)}</title>");
                x.AppendLine($"    <description>{X(desc2)}</description>");
                x.AppendLine($"    <enclosure url=\"{X(url)}\" length=\"{e.Mp3Bytes}\" type=\"audio/mpeg\"/>");
                // The guid comes from the show's safe name and the MP3 file name, so an episode
                // keeps the same id each time the feed is rebuilt.
                x.AppendLine($"    <guid isPermaLink=\"false\">{X(RecordingSettings.SafeName(show) + "/" + e.Mp3)}</guid>");
                x.AppendLine($"    <pubDate>{e.Started.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture)}</pubDate>");
                // Duration is in whole seconds, rounded, so 93.6 becomes 94.
                x.AppendLine($"    <itunes:duration>{(int)Math.Round(e.Mp3Seconds)}</itunes:duration>");
                x.AppendLine("    <itunes:explicit>false</itunes:explicit>");
                x.AppendLine("  </item>");
            }
            x.AppendLine("</channel>");
            x.AppendLine("</rss>");
            return x.ToString();
        }
    }
}
