/*
 * Builds a lock-screen JPEG from a public Flickr photo feed filtered by a tag stored in the app
 * settings. GenerateAsync sizes a canvas from the display scale, asks GetNextImage for photo URLs
 * until LoadImageAsync decodes one, then fills the canvas with GetAverageColor's result, draws the
 * photo into the top half, and saves it to local app storage. GetNextImage and the loop share
 * state through the persisted "lastid" setting, which each call advances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Microsoft.Phone;
using Windows.Graphics.Display;
using Windows.Storage;
using Windows.Phone.System.UserProfile;

namespace FlickrScreenGenerator
{
    public class Generator
    {
        /// <summary>
        /// Generates the image under the name that the current lock-screen image is not using, so
        /// the two file names take turns.
        /// </summary>
        public Task<Uri> GenerateLockScreenAsync()
        {
            var current = LockScreen.GetImageUri();
            // A current path containing "b", such as ".../blockscreen.jpg", gives
            // "lockscreen.jpg"; any other path gives "blockscreen.jpg".
            var name = current.AbsolutePath.Contains("b") ? "lockscreen.jpg" : "blockscreen.jpg";
            return GenerateAsync(name);
        }

        public async Task<Uri> GenerateAsync(string name)
        {
            // Scales other than 150% and 160% keep 480x800; for example, 150% gives 720x1280.
            int width = 480, height = 800;

            switch (DisplayProperties.ResolutionScale)
            {
            case ResolutionScale.Scale150Percent:
                width = 720;
                height = 1280;
                break;
            case ResolutionScale.Scale160Percent:
                width = 768;
                height = 1280;
                break;
            }

            var final = new WriteableBitmap(width, height);
            WriteableBitmap bitmap = null;
            Uri first = null;

            // Retries until a photo decodes; a null URL (no tag or no new entry), or the first URL
            // coming back, ends the loop with a null result.
            while (bitmap == null)
            {
                var url = await GetNextImage();
                if (url == null || url == first) 
                    return null;
                // Remembers the first URL. Because GetNextImage excludes only the last returned
                // id, a feed of A and B yields A, then B, then A again, so the equality check
                // stops the loop after both have failed to decode.
                first = first ?? url;
                bitmap = await LoadImageAsync(url, width, height/2);
            }

            // The canvas starts filled with the photo's average color, so the margins and the
            // bottom half blend with the photo.
            var average = GetAverageColor(bitmap);

            final.Clear(average);
            // Centers the decoded photo inside the top half; for example 720x1280 with a 720x480
            // photo gives a target at (0, 80).
            final.Blit(new Rect((width - bitmap.PixelWidth)/2, (height/2 - bitmap.PixelHeight)/2, bitmap.PixelWidth, bitmap.PixelHeight), bitmap,
                new Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));

            // ReplaceExisting overwrites an earlier image of the same name.
            var file = await ApplicationData.Current.LocalFolder.CreateFileAsync(name, CreationCollisionOption.ReplaceExisting).AsTask();
            using (var stream = await file.OpenStreamForWriteAsync())
            {
                // Saves the whole canvas at quality 100 with orientation 0.
                final.SaveJpeg(stream, width, height, 0, 100);
            }

            // The returned ms-appdata URI points at the file just written in the local folder.
            return new Uri("ms-appdata:///local/" + file.Name);
        }

        private async Task<Uri> GetNextImage()
        {
            var client = new WebClient();
            
            object stored;
            // A missing setting, or one that is not a string, leaves the tag null, and no request
            // is made.
            var tag = IsolatedStorageSettings.ApplicationSettings.TryGetValue("tag", out stored) ? stored as string : null;
            if (tag == null) return null;

            tag = WebUtility.UrlEncode(tag);

            using (var stream = await client.OpenReadTaskAsync(
                "http://api.flickr.com/services/feeds/photos_public.gne?tags=" + tag).ConfigureAwait(false))
            {
                var ns = (XNamespace) "http://www.w3.org/2005/Atom";

                // Keeps each Atom entry's id and the href of its first link typed image/jpeg, and
                // drops entries without such a link.
                var list = XDocument.Load(stream).Descendants(ns + "entry")
                    .Select(
                        e =>
                            new
                            {
                                ID = e.Element(ns + "id").Value,
                                Image =
                                    e.Elements(ns + "link")
                                        .Where(l => l.Attribute("type").Value == "image/jpeg")
                                        .Select(l => l.Attribute("href").Value)
                                        .FirstOrDefault()
                            })
                    .Where(e => e.Image != null);

                object lastid;

                // With no stored id, the filter below compares against an empty string.
                if (!IsolatedStorageSettings.ApplicationSettings.TryGetValue("lastid", out lastid))
                {
                    lastid = "";
                }

                // Only the id returned last time is skipped, so the first entry other than that
                // one is chosen.
                var newEntries = list.Where(l => l.ID != (string)lastid);

                var item = newEntries.FirstOrDefault();

                if (item != null)
                {
                    // The id is persisted before the photo is downloaded, so it advances even if
                    // decoding later fails.
                    IsolatedStorageSettings.ApplicationSettings["lastid"] = item.ID;
                    IsolatedStorageSettings.ApplicationSettings.Save();

                    return new Uri(item.Image);
                }

                return null;
            }
        }

        /// <summary>
        /// Sums R, G and B over every pixel and divides by the pixel count, with alpha fixed at
        /// 255. For example, two pixels with red 100 and 201 average 150.5, which the byte cast
        /// truncates to 150.
        /// </summary>
        private static Color GetAverageColor(WriteableBitmap bitmap)
        {
            var colorCounter = new Dictionary<Color, int>();

            double aggrRed = 0;
            double aggrGreen = 0;
            double aggrBlue = 0;
            for (int x = 0; x < bitmap.PixelWidth; x++)
            {
                for (int y = 0; y < bitmap.PixelHeight; y++)
                {
                    var pixelColor = bitmap.GetPixel(x, y);
                    aggrRed += pixelColor.R;
                    aggrGreen += pixelColor.G;
                    aggrBlue += pixelColor.B;
                }
            }

            var sumPx = bitmap.Pixels.Length; //bitmap width * height
            aggrRed /= sumPx;
            aggrGreen /= sumPx;
            aggrBlue /= sumPx;

            return Color.FromArgb(255, (byte) aggrRed, (byte) aggrGreen, (byte) aggrBlue);
        }

        private static byte Round(byte color)
        {
            const double round = 20;

            double c = color;

            var m = c % round;

            if (m < round / 2)
            {
                return (byte)(c - m);
            }

            return (byte)Math.Min(255, c - m + round);
        }

        /// <summary>
        /// w and h are passed to the JPEG decoder as the decode size; GenerateAsync passes the
        /// screen width and half the screen height.
        /// </summary>
        private async Task<WriteableBitmap> LoadImageAsync(Uri u, int w, int h)
        {
            var client = new WebClient();
            try
            {
                using (var stream = await client.OpenReadTaskAsync(u).ConfigureAwait(false))
                {
                    // Decoding runs on the UI dispatcher, and any download or decode failure yields
                    // null so the caller tries the next photo.
                    return await Deployment.Current.Dispatcher.InvokeAsync(() => PictureDecoder.DecodeJpeg(stream, w, h));
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
