/*
 * Keeps a folder of brush alpha images under the roaming application data. It lists them sorted by
 * name, copies files in, makes numbered duplicates, deletes them and caches square thumbnails.
 * EnsureDefaults creates the folder and, unless a hidden stamp file is present, writes the
 * embedded alphas into it when it holds no image yet, then writes the stamp so later calls skip
 * the check. Entries, Add, Duplicate and Remove each resolve the same Folder path and report
 * exceptions on the Rhino command line instead of throwing. Thumbnail and Forget share one static
 * dictionary, and Remove calls Forget so bitmaps of deleted files are disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Display;

namespace UVPaint.Core
{
    // A library of brush alpha images kept in a folder under the user's application data. On first use the folder
    // is seeded with the alphas shipped as embedded resources, unless it already holds alpha-files.
    internal sealed class AlphaEntry
    {
        public string Name;   // the file's name without the extension, for the list
        public string Path;   // the file itself, absolute and self-contained
    }

    internal static class AlphaLibrary
    {
        private const string FolderName = "Alphas";
        /// <summary>
        /// The part of a resource name after this prefix becomes the file name, so
        /// "UVPaint.Resources.Alphas.t3_alpha_01.png" is written as "t3_alpha_01.png".
        /// </summary>
        private const string ResourcePrefix = "UVPaint.Resources.Alphas.";

        // Written once the folder has been seeded or adopted; while it exists the folder is left alone.
        private const string SeedStamp = ".uvpaint-alphas";

        /// <summary>
        /// Extensions are compared after lower-casing, so ".PNG" counts too. The stamp's extension,
        /// ".uvpaint-alphas", is not listed, so the stamp is never taken for an alpha.
        /// </summary>
        private static readonly string[] Extensions = { ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff" };

        /// <summary>
        /// Only builds the path and does not create the folder; it is null if the lookup throws,
        /// and every caller checks for that first.
        /// </summary>
        public static string Folder
        {
            get
            {
                try
                {
                    return System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "McNeel", "Rhinoceros", "UVPaint", FolderName);
                }
                catch
                {
                    return null;
                }
            }
        }

        public static void EnsureDefaults()
        {
            var folder = Folder;
            if (folder == null)
                return;
            try
            {
                System.IO.Directory.CreateDirectory(folder);

                var stamp = System.IO.Path.Combine(folder, SeedStamp);
                if (System.IO.File.Exists(stamp))
                    return;

                // Any image already present means the folder is adopted as it is rather than
                // seeded.
                bool holds = System.IO.Directory.EnumerateFiles(folder)
                    .Any(f => Extensions.Contains(System.IO.Path.GetExtension(f).ToLowerInvariant()));
                if (!holds)
                    WriteDefaults(folder);

                // The stamp file is hidden so it does not show up among the alphas.
                try
                {
                    // The stamp is written in both cases. If writing it fails, the error is
                    // ignored and the next call repeats the check.
                    System.IO.File.WriteAllText(stamp, holds
                        ? "Adopted by UVPaint. Delete this file to have the shipped alphas written here."
                        : "Seeded by UVPaint. Delete this file to have the shipped alphas written again.");
                    System.IO.File.SetAttributes(stamp, System.IO.FileAttributes.Hidden);
                }
                catch { }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("UVPaint: could not set up the alpha library (" + ex.Message + ").");
            }
        }

        // Writes the shipped alphas from the embedded resources; a file already there is left as is.
        private static void WriteDefaults(string folder)
        {
            var self = typeof(AlphaLibrary).Assembly;
            // Each resource under the prefix is copied separately, and a failure on one is logged
            // without stopping the others.
            foreach (var resource in self.GetManifestResourceNames())
            {
                if (!resource.StartsWith(ResourcePrefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                var target = System.IO.Path.Combine(folder, resource.Substring(ResourcePrefix.Length));
                // Existing files are never overwritten, so an edited shipped alpha survives a
                // reseed.
                if (System.IO.File.Exists(target))
                    continue;
                try
                {
                    using (var stream = self.GetManifestResourceStream(resource))
                    {
                        // Returning early from inside the using still disposes the stream.
                        if (stream == null)
                            continue;
                        using (var file = System.IO.File.Create(target))
                            stream.CopyTo(file);
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"UVPaint: could not write '{System.IO.Path.GetFileName(target)}' ({ex.Message}).");
                }
            }
        }

        public static List<AlphaEntry> Entries()
        {
            var found = new List<AlphaEntry>();
            var folder = Folder;
            if (folder == null)
                return found;
            try
            {
                if (!System.IO.Directory.Exists(folder))
                    return found;
                // Reads only the top level of the folder; subfolders are not searched.
                foreach (var file in System.IO.Directory.GetFiles(folder))
                {
                    if (!Extensions.Contains(System.IO.Path.GetExtension(file).ToLowerInvariant()))
                        continue;
                    found.Add(new AlphaEntry
                    {
                        Name = System.IO.Path.GetFileNameWithoutExtension(file),
                        Path = file,
                    });
                }
                // The sort ignores case, so "b" follows "A". Files sharing a stem with different
                // extensions both appear under the same name.
                found.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("UVPaint: could not read the alpha library (" + ex.Message + ").");
            }
            return found;
        }

        // A copy of the alpha in the library folder, named by counting up — "t3_alpha_01 2.png", then "3" —
        // so one can be altered without changing every object already painted with the original.
        public static string Duplicate(string file)
        {
            var folder = Folder;
            if (folder == null || string.IsNullOrEmpty(file) || !System.IO.File.Exists(file))
                return null;
            try
            {
                var stem = System.IO.Path.GetFileNameWithoutExtension(file);
                var extension = System.IO.Path.GetExtension(file);
                // Tries suffixes 2 to 999, and the copy always lands in the library folder
                // wherever the source lives. For example, "a.png" gives "a 2.png", and duplicating
                // "a 2.png" gives "a 2 2.png". If all 998 names are taken, the loop ends and null
                // is returned with no message.
                for (int n = 2; n < 1000; n++)
                {
                    var target = System.IO.Path.Combine(folder, stem + " " + n + extension);
                    if (System.IO.File.Exists(target))
                        continue;
                    System.IO.File.Copy(file, target);
                    return target;
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("UVPaint: could not duplicate that alpha (" + ex.Message + ").");
            }
            return null;
        }

        public static string Add(string sourceFile)
        {
            var folder = Folder;
            if (folder == null || string.IsNullOrEmpty(sourceFile) || !System.IO.File.Exists(sourceFile))
                return null;
            try
            {
                System.IO.Directory.CreateDirectory(folder);
                var stem = System.IO.Path.GetFileNameWithoutExtension(sourceFile);
                var extension = System.IO.Path.GetExtension(sourceFile);
                var target = System.IO.Path.Combine(folder, stem + extension);
                // Unlike Duplicate, this uses an underscore: "a.png" becomes "a_2.png", then
                // "a_3.png". If "a_999.png" also exists, the loop stops on a taken name, the copy
                // throws, and the catch logs it and returns null.
                for (int n = 2; System.IO.File.Exists(target) && n < 1000; n++)
                    target = System.IO.Path.Combine(folder, $"{stem}_{n}{extension}");
                System.IO.File.Copy(sourceFile, target);
                return target;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"UVPaint: could not add '{System.IO.Path.GetFileName(sourceFile)}' ({ex.Message}).");
                return null;
            }
        }

        public static bool Remove(string file)
        {
            try
            {
                // Deletes whatever existing path it is given, then drops that file's cached
                // thumbnails.
                if (string.IsNullOrEmpty(file) || !System.IO.File.Exists(file))
                    return false;
                System.IO.File.Delete(file);
                Forget(file);
                return true;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"UVPaint: could not remove '{System.IO.Path.GetFileName(file)}' ({ex.Message}).");
                return false;
            }
        }

        // Cached per file and pixel size, and keyed on the modified time as well, so an alpha file edited on disk
        // reads afresh the next time the list is built.
        private static readonly Dictionary<string, Bitmap> Thumbnails =
            new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

        public static Bitmap Thumbnail(string file, int size)
        {
            string stamp;
            // The write time in ticks goes into the key, so a saved change to the file produces a
            // new key. If the lookup throws, "0" is used.
            try { stamp = System.IO.File.GetLastWriteTimeUtc(file).Ticks.ToString(); }
            catch { stamp = "0"; }

            // The key has the form "64|ticks|path". Forget relies on the path being the last part.
            var key = size + "|" + stamp + "|" + file;
            if (Thumbnails.TryGetValue(key, out var cached))
                return cached;
            // Forget clears every older entry for this file, of any size, before loading again, so
            // stale bitmaps are disposed and not left behind.
            Forget(file);
            try
            {
                using (var source = new Bitmap(file))
                {
                    // The source is stretched to a size by size square, so the aspect ratio is not
                    // kept.
                    var small = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using (var graphics = Graphics.FromImage(small))
                    {
                        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        graphics.DrawImage(source, new Rectangle(0, 0, size, size));
                    }
                    // The cache keeps ownership of the returned bitmap, and Forget disposes it
                    // later, so callers share it.
                    Thumbnails[key] = small;
                    return small;
                }
            }
            catch
            {
                // A failed load is cached as null, so an unreadable file is not retried until its
                // write time changes or another size is requested.
                Thumbnails[key] = null;
                return null;
            }
        }

        private static void Forget(string file)
        {
            // Matching keys are copied with ToList because removing entries while enumerating Keys
            // would throw. The match ignores case, as the dictionary does.
            foreach (var key in Thumbnails.Keys.Where(k => k.EndsWith("|" + file, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                Thumbnails[key]?.Dispose();
                Thumbnails.Remove(key);
            }
        }
    }
}
