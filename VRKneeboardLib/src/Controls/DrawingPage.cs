/*
 * A notes page pairs an ink StrokeCollection with an optional background held by a PageManager.
 * Save writes the strokes to a per-page binary file in the given folder and hands background
 * saving to the PageManager. The two static Parse overloads rebuild a page in two ways: one copies
 * the DocPath of an existing PageManager, the other awaits PageManager.Parse over the JSON config
 * and the loaded PDF documents. Both then read the strokes file if it exists. GetBackground
 * renders the background at a requested size, or gives null when the page has none.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Windows.Data.Json;
using Windows.Data.Pdf;

namespace VRKneeboardLib.Controls
{
    public class DrawingPage
    {
        /// <summary>
        /// True only when the constructor received a non-null PageManager; a plain ink page passes
        /// null.
        /// </summary>
        public bool HasBackground { get { return _page != null; } }

        private readonly PageManager _page;

        public System.Windows.Ink.StrokeCollection Strokes { get; set; }
            = new System.Windows.Ink.StrokeCollection();

        public DrawingPage(NotesControl parent, PageManager page)
        {
            Parent = parent;
            _page = page;
        }

        private NotesControl Parent { get; set; }

        public void Save(JsonObject config, string filesdir, int pagenum, bool strokes, bool background, Dictionary<string, int> savedDocuments)
        {
            if (strokes)
            {
                // The page number is padded to two digits, so page 3 gives Strokes03.bin and page
                // 123 gives Strokes123.bin. CreateNew throws if that file already exists, so the
                // target folder must not already hold this page's strokes.
                using (var fs = new FileStream(Path.Combine(filesdir, string.Format("Strokes{0:00}.bin", pagenum)), FileMode.CreateNew))
                {
                    Strokes.Save(fs);
                }
            }
            // The background is written only when the caller asks for it and the page has one, so
            // a blank page adds nothing to config.
            if (background && _page != null)
            {
                _page.Save(config, filesdir, pagenum, savedDocuments);
            }
        }

        public static DrawingPage Parse(
            NotesControl parent, JsonObject config,
            string filesdir, int pagenum,
            PageManager background
            )
        {
            // Reads background.DocPath, so background must not be null here.
            var page = new PageManager(background.DocPath);
            var dp = new DrawingPage(parent, page);
            string spath = Path.Combine(filesdir, string.Format("Strokes{0:00}.bin", pagenum));
            // With no strokes file, the page keeps the empty collection from the property
            // initializer.
            if (File.Exists(spath))
            {
                using (var fs = new FileStream(spath, FileMode.Open))
                {
                    dp.Strokes = new System.Windows.Ink.StrokeCollection(fs);
                }
            }
            return dp;
        }

        public static async Task<DrawingPage> Parse(
            NotesControl parent, JsonObject config,
            string filesdir, int pagenum,
            Dictionary<int, PdfDocument> loadedDocuments)
        {
            // The background comes from PageManager.Parse over config and the shared PDF
            // dictionary; the strokes are then loaded the same way as in the other overload.
            var page = await PageManager.Parse(config, filesdir, pagenum, loadedDocuments);
            var dp = new DrawingPage(parent, page);
            string spath = Path.Combine(filesdir, string.Format("Strokes{0:00}.bin", pagenum));
            if (File.Exists(spath))
            {
                using (var fs = new FileStream(spath, FileMode.Open))
                {
                    dp.Strokes = new System.Windows.Ink.StrokeCollection(fs);
                }
            }
            return dp;
        }

        public async Task<BitmapSource> GetBackground(int w, int h)
        {

            // A page without a background yields null rather than an image, so callers must handle
            // null.
            if (_page != null)
            {
                return await _page.GetImage(w, h);
            }
            else
            {
                return null;
            }
        }
    }
}
