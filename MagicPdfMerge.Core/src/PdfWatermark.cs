/*
 * Draws a translucent, rotated line of text over every page of a PdfSharp document and supplies a
 * font resolver that finds font files on disk. Apply first makes sure a global resolver exists,
 * then, for each page, appends a graphics layer and moves its origin onto the page's visible area
 * with TransformToVisibleArea. It then rotates about that area's centre, shrinks the font if the
 * text is too wide, and draws the text centred. SystemFontResolver works in two steps that share
 * one lock. ResolveTypeface maps a family and style to a file path under a "family|style" face
 * key, and GetFont later reads and caches the bytes for that key, so a face must be resolved
 * before its bytes can be fetched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace MagicPdfMerge.Core
{
    /// <summary>
    /// Stamps a translucent diagonal watermark on every page of a document.
    /// </summary>
    public static class PdfWatermark
    {
        /// <summary>
        /// Measured at 48 points on every page; that width decides whether the font is shrunk
        /// below.
        /// </summary>
        public const string Text = "Contoso Document Services Inc.";

        public static void Apply(PdfDocument doc, CancellationToken ct = default)
        {
            // Runs before any XFont is built, so those fonts have a resolver to look their faces
            // up through; an already-installed resolver is left in place.
            SystemFontResolver.EnsureInstalled();
            var fontOptions = new XPdfFontOptions(PdfFontEncoding.Automatic);
            // An alpha of 64 out of 255 gives about 25% opacity, so page content stays readable
            // under the text.
            var brush = new XSolidBrush(XColor.FromArgb(64, 10, 37, 64));

            for (int i = 0; i < doc.PageCount; i++)
            {
                // Checked once per page, so a cancel lands between pages; pages already stamped
                // stay modified in doc.
                ct.ThrowIfCancellationRequested();
                PdfPage page = doc.Pages[i];
                // Append keeps the existing page content and draws on top of it.
                using (XGraphics gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
                {
                    // The returned size is what the reader sees, so for 90° and 270° pages width
                    // and height are swapped relative to the box.
                    var (width, height) = TransformToVisibleArea(gfx, page);
                    // The state is saved after the origin shift, so Restore undoes only the
                    // rotation.
                    XGraphicsState state = gfx.Save();
                    // The pivot is the centre of the visible area, the same point the centred
                    // rectangle below puts the text on.
                    gfx.RotateAtTransform(-35, new XPoint(width / 2, height / 2));

                    var font = new XFont("Arial", 48, XFontStyleEx.Bold, fontOptions);
                    XSize size = gfx.MeasureString(Text, font);
                    // Shrink the text so it fits within 90% of the visible width.
                    double scale = Math.Min(1, width * 0.9 / size.Width);
                    // Example: a visible width of 612 allows 550.8; if the text measures 800 wide,
                    // scale is 0.6885 and the font drops to about 33 points. Because of Math.Min
                    // the font is never enlarged, and only the unrotated width is checked.
                    if (scale < 1)
                        font = new XFont("Arial", 48 * scale, XFontStyleEx.Bold, fontOptions);

                    gfx.DrawString(Text, font, brush, new XRect(0, 0, width, height), XStringFormats.Center);
                    gfx.Restore(state);
                }
            }
        }

        /// <summary>
        /// Moves the origin to the visible (crop box ∩ media box) area of the
        /// page, compensating for the page's rotation, and returns that area's
        /// width and height as seen by the reader.
        /// </summary>
        internal static (double Width, double Height) TransformToVisibleArea(XGraphics gfx, PdfPage page)
        {
            PdfRectangle media = page.MediaBox;
            // Only a /CropBox entry in the page's own dictionary is read; when it is absent, the
            // media box is used.
            PdfRectangle crop = page.Elements.ContainsKey("/CropBox") ? page.Elements.GetRectangle("/CropBox") : media;
            // A zero or degenerate crop box would give a non-positive area, so the media box is
            // used instead.
            if (crop.IsZero || crop.Width <= 0 || crop.Height <= 0)
                crop = media;

            // Intersects crop and media box. Example: media 0,0,612,792 and crop 36,36,576,756
            // give a visible area 540 wide and 720 high.
            double x1 = Math.Max(crop.X1, media.X1);
            double y1 = Math.Max(crop.Y1, media.Y1);
            double x2 = Math.Min(crop.X2, media.X2);
            double y2 = Math.Min(crop.Y2, media.Y2);
            // Disjoint boxes have no overlap, so the whole media box is treated as visible.
            if (x2 <= x1 || y2 <= y1)
            {
                x1 = media.X1;
                y1 = media.Y1;
                x2 = media.X2;
                y2 = media.Y2;
            }

            double width = x2 - x1;
            double height = y2 - y1;
            // XGraphics puts its origin at the media box's top-left with y pointing down. Shifting
            // by (x1 − media.X1, media.Y2 − y2) moves it to the visible area's top-left, which is
            // (36, 36) in the example above.
            gfx.TranslateTransform(x1 - media.X1, media.Y2 - y2);

            // Folds negative or oversized /Rotate values into 0–359, for example −90 into 270.
            switch ((page.Rotate % 360 + 360) % 360)
            {
                case 90:
                    // Maps reader (x, y) to (y, height − x) on the unrotated box, so the reader's
                    // x runs along the box height.
                    gfx.MultiplyTransform(new XMatrix(0, -1, 1, 0, 0, height));
                    return (height, width);
                case 180:
                    // Maps (x, y) to (width − x, height − y), flipping both axes while the
                    // dimensions stay the same.
                    gfx.MultiplyTransform(new XMatrix(-1, 0, 0, -1, width, height));
                    return (width, height);
                case 270:
                    // Maps reader (x, y) to (width − y, x), the inverse turn of the 90° case.
                    gfx.MultiplyTransform(new XMatrix(0, 1, -1, 0, width, 0));
                    return (height, width);
                // Covers 0 and any value that is not a multiple of 90; both are drawn unrotated.
                default:
                    return (width, height);
            }
        }
    }

    /// <summary>
    /// A font resolver for the watermark that looks up font files in the
    /// system font folder, the per-user font folder, extra caller-supplied
    /// folders and a few well-known font directories.
    /// </summary>
    public sealed class SystemFontResolver : IFontResolver, IFontResolverMarker
    {
        /// <summary>Every family name this resolver knows file names for.</summary>
        public static readonly IReadOnlyList<string> OfferedFamilies = new []
        {
            "Arial", "Cambria Math", "Calibri", "Courier New", "Segoe UI", "Times New Roman", "Tahoma"
        };

        // Resolved face name → font file path.
        private readonly Dictionary<string, string> _resolvedPaths = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// ResolveTypeface and GetFont both take this lock, so the path map and the byte cache are
        /// read and written together.
        /// </summary>
        private readonly object searchLock = new();
        // Face name → loaded font bytes.
        private readonly Dictionary<string, byte[]> _fontBytes = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Fixed at construction; folders created afterwards are not searched.
        /// </summary>
        private readonly string[] fontSearchFolders;

        public SystemFontResolver(IEnumerable<string>? extraFolders = null)
        {
            // Folder list, in preference order: caller-supplied folders, the
            // machine's Fonts folder, the per-user Fonts folder, well-known
            // font directories and the user profile's font folder. Only
            // folders that exist are kept.
            var folders = new List<string>();
            // Caller folders go first, and FindPathInAnyFolder returns the first folder with a
            // match, so these folders win.
            if (extraFolders is not null)
                folders.AddRange(extraFolders);

            // An empty result means the platform has no such folder, and it is skipped.
            string winFontsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            if (!string.IsNullOrEmpty(winFontsFolder))
                folders.Add(winFontsFolder);

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(localAppData))
                folders.Add(Path.Combine(localAppData, "Microsoft", "Windows", "Fonts"));

            // Added unconditionally; the Directory.Exists filter below drops them where they are
            // absent.
            folders.AddRange(new []
            {
                "/usr/share/fonts/truetype/liberation", "/usr/share/fonts/truetype/crosextra", "/usr/share/fonts/truetype/dejavu"
            });

            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(userProfile))
                folders.Add(Path.Combine(userProfile, "Library", "Fonts"));

            // Distinct keeps the first occurrence, so the preference order above is preserved.
            fontSearchFolders = folders.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>Installs this resolver as PdfSharp's global font resolver
        /// unless one is already set.</summary>
        public static void EnsureInstalled()
        {
            // Makes the null check and the assignment atomic with respect to other callers of this
            // method.
            lock (resolverLock)
            {
                if (PdfSharp.Fonts.GlobalFontSettings.FontResolver is null)
                    PdfSharp.Fonts.GlobalFontSettings.FontResolver = new SystemFontResolver();
            }
        }

        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        {
            lock (searchLock)
            {
                // Indexes the per-family rows in FamilyFiles: 0 regular, 1 bold, 2 italic, 3 bold
                // italic. Bold plus italic gives 3.
                int style = (bold ? 1 : 0) + (italic ? 2 : 0);

                // Tries the requested family first, then the fallbacks; Distinct drops a repeat
                // when the request already names one of them.
                foreach (string candidateFamily in new []
                             {
                                 familyName, "Arial", "Helvetica"
                             }.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (FamilyFiles.TryGetValue(candidateFamily, out string[][]? styleFiles))
                    {
                        // An exact-style file is registered with no simulation, because the file
                        // itself carries the style.
                        string? path = FindPathInAnyFolder(styleFiles[style]);
                        if (path is not null)
                            return RegisterFace(candidateFamily, style, path, false, false);

                        // No file for the requested style: use the regular face and let PdfSharp simulate the style.
                        string? regular = FindPathInAnyFolder(styleFiles[0]);
                        // Registered under style 0 with the requested bold and italic flags, so
                        // PdfSharp fakes the style from the regular face.
                        if (regular is not null)
                            return RegisterFace(candidateFamily, 0, regular, bold, italic);
                    }
                }

                // Last resort: any installed .ttf file at all.
                string? anyFont = fontSearchFolders.SelectMany(FontFilesInFolder).FirstOrDefault(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase));

                // The face key becomes "Fallback|0"; folders that cannot be listed add nothing.
                return anyFont is null ? null : RegisterFace("Fallback", 0, anyFont, bold, italic);
            }
        }

        public byte[]? GetFont(string faceName)
        {
            lock (searchLock)
            {
                // Once loaded, the same array is returned for every later request for this face.
                if (_fontBytes.TryGetValue(faceName, out byte[]? cached))
                    return cached;

                // Only keys registered by ResolveTypeface can be loaded; any other face name
                // yields null.
                if (!_resolvedPaths.TryGetValue(faceName, out string? path))
                    return null;

                // A read failure propagates and nothing is cached, so the next call tries again.
                byte[] data = File.ReadAllBytes(path);
                _fontBytes[faceName] = data;

                return data;
            }
        }

        /// <summary>Registers the font file under a face name built from the
        /// family and style, and returns the resolver info for that face.</summary>
        private FontResolverInfo RegisterFace(string family, int style, string path, bool simulateBold, bool simulateItalic)
        {
            // Example: a bold face resolved directly gets key "<family>|1". A simulated bold
            // shares "<family>|0" with the plain face, because the simulation lives in the
            // returned info, not in the key.
            string key = $"{family}|{style}";
            _resolvedPaths[key] = path;

            return new FontResolverInfo(key, simulateBold, simulateItalic);
        }

        private string? FindPathInAnyFolder(string[] candidatePaths)
        {
            // The folder is the outer loop, so an earlier folder's match beats a file name listed
            // earlier in candidatePaths that exists only in a later folder.
            foreach (string folder in fontSearchFolders)
                foreach (string relative in candidatePaths)
                {
                    string full = Path.Combine(folder, relative);
                    if (File.Exists(full))
                        return full;
                }

            return null;
        }

        private static IEnumerable<string> FontFilesInFolder(string folder)
        {
            try
            {
                // IO or access errors turn into an empty list, so one unreadable folder does not
                // stop the fallback search.
                return Directory.EnumerateFiles(folder);
            } catch (IOException)
            {
                return Array.Empty<string>();
            } catch (UnauthorizedAccessException)
            {
                return Array.Empty<string>();
            }
        }

        // Family → file names per style (regular, bold, italic, bold italic).
        private static readonly Dictionary<string, string[][]> FamilyFiles = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Arial"] = new []
            {
                new []
                {
                    "arial.ttf", "LiberationSans-Regular.ttf"
                },
                new []
                {
                    "arialbd.ttf", "LiberationSans-Bold.ttf"
                },
                new []
                {
                    "ariali.ttf", "LiberationSans-Italic.ttf"
                },
                new []
                {
                    "arialbi.ttf", "LiberationSans-BoldItalic.ttf"
                }
            },
            ["Cambria Math"] = new []
            {
                new []
                {
                    "cambria.ttc", "Caladea-Regular.ttf"
                },
                new []
                {
                    "cambriab.ttf", "Caladea-Bold.ttf"
                },
                new []
                {
                    "cambriai.ttf", "Caladea-Italic.ttf"
                },
                new []
                {
                    "cambriaz.ttf", "Caladea-BoldItalic.ttf"
                }
            },
            ["Calibri"] = new []
            {
                new []
                {
                    "calibri.ttf", "Carlito-Regular.ttf"
                },
                new []
                {
                    "calibrib.ttf", "Carlito-Bold.ttf"
                },
                new []
                {
                    "calibrii.ttf", "Carlito-Italic.ttf"
                },
                new []
                {
                    "calibriz.ttf", "Carlito-BoldItalic.ttf"
                }
            },
            ["Courier New"] = new []
            {
                new []
                {
                    "cour.ttf", "LiberationMono-Regular.ttf"
                },
                new []
                {
                    "courbd.ttf", "LiberationMono-Bold.ttf"
                },
                new []
                {
                    "couri.ttf", "LiberationMono-Italic.ttf"
                },
                new []
                {
                    "courbi.ttf", "LiberationMono-BoldItalic.ttf"
                }
            },
            ["Segoe UI"] = new []
            {
                new []
                {
                    "segoeui.ttf"
                },
                new []
                {
                    "segoeuib.ttf"
                },
                new []
                {
                    "segoeuii.ttf"
                },
                new []
                {
                    "segoeuiz.ttf"
                }
            },
            ["Times New Roman"] = new []
            {
                new []
                {
                    "times.ttf", "LiberationSerif-Regular.ttf"
                },
                new []
                {
                    "timesbd.ttf", "LiberationSerif-Bold.ttf"
                },
                new []
                {
                    "timesi.ttf", "LiberationSerif-Italic.ttf"
                },
                new []
                {
                    "timesbi.ttf", "LiberationSerif-BoldItalic.ttf"
                }
            },
            ["Tahoma"] = new []
            {
                new []
                {
                    "tahoma.ttf", "DejaVuSans.ttf"
                },
                new []
                {
                    "tahomabd.ttf", "DejaVuSans-Bold.ttf"
                },
                new []
                {
                    "tahoma.ttf", "DejaVuSans.ttf"
                },
                new []
                {
                    "tahomabd.ttf", "DejaVuSans-Bold.ttf"
                }
            }
        };

        /// <summary>
        /// Static because it guards the process-wide resolver setting in EnsureInstalled; it is
        /// separate from each instance's searchLock.
        /// </summary>
        private static readonly object resolverLock = new();
    }
}
