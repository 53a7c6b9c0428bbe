// Stand-in for Flickr's public photo feed, on loopback: photos/TAG/*.jpg as an Atom feed, newest first.
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

FlickrFeed.Start(args.ElementAtOrDefault(0) ?? "http://127.0.0.1:8080", args.ElementAtOrDefault(1) ?? "photos").WaitForShutdown();

public static class FlickrFeed
{
    public static WebApplication Start(string url, string photos)
    {
        var app = WebApplication.Create();
        app.Urls.Add(url);
        XNamespace ns = "http://www.w3.org/2005/Atom";
        app.MapGet("/services/feeds/photos_public.gne", (string tags) =>
        {
            var folder = new DirectoryInfo(Path.Combine(photos, tags));
            var files = folder.Exists ? folder.GetFiles("*.jpg").OrderByDescending(f => f.LastWriteTimeUtc) : Enumerable.Empty<FileInfo>();
            // Entries carry only an id and one image link, while Flickr's own feed entries also
            // have a title, an author and dates.
            var feed = new XElement(ns + "feed", files.Select(f => new XElement(ns + "entry",
                new XElement(ns + "id", $"photo/{tags}/{f.Name}"),
                new XElement(ns + "link", new XAttribute("type", "image/jpeg"), new XAttribute("href", $"{app.Urls.First()}/photos/{tags}/{f.Name}")))));
            return Results.Content(feed.ToString(), "application/atom+xml");
        });
        app.MapGet("/photos/{tag}/{name}", (string tag, string name) => Results.File(Path.GetFullPath(Path.Combine(photos, tag, name)), "image/jpeg"));
        app.Start();
        return app;
    }
}
