/*
 * Turns one document page (a PDF page, or a whole image file) into a frozen BitmapSource at a
 * requested size, and saves or restores the page description in a project directory. GetImage
 * first looks in a static, size-bounded cache shared by all instances. On a miss it renders
 * through PageToBitmapAsync for PDFs or BitmapToBitmap for images, then stores the result and
 * evicts the oldest entries. Opened PdfDocuments live in a static map keyed by path, filled by the
 * PDF constructor, which Parse calls after loading or reusing a document. Save and Parse must
 * agree on the DocumentNN.pdf / ImageNN.png file names and the Document/DocumentPage keys.
 */
using log4net;
using Windows.Data.Json;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.ViewManagement;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VRKneeboardLib.Controls
{
    public class PageManager
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Shared by every instance and keyed by document path; a later PDF constructor for the
        /// same path replaces the stored document.
        /// </summary>
        private static Dictionary<string, PdfDocument> _pdfDocs = new Dictionary<string, PdfDocument>();

        //
        // PageManager has it's own cache that maintains a fixed side
        // _rendereds stores PageMananger -> Rendered BitmapSource mapping and _renderedsSeq
        // holds the seqence.
        // if _rendereds.Count >= CacheSize, old entries are removed
        //
        static readonly Dictionary<PageManager, BitmapSource> _rendereds = new Dictionary<PageManager, BitmapSource>();
        static readonly List<PageManager> _renderedsSeq = new List<PageManager>();
        public static int CacheSize { get; set; } = 20;

        /// <summary>
        /// Passed unchanged to PdfDocument.GetPage, so it is a zero-based page index; it is always
        /// 0 for images.
        /// </summary>
        public uint PageNum { get; }
        public string DocPath { get; }
        public bool IsPdf { get; }

        public PageManager(string docpath, PdfDocument pdfdoc, uint pagenum)
        {
            DocPath = docpath;
            PageNum = pagenum;
            IsPdf = true;
            _pdfDocs[DocPath] = pdfdoc;
        }
        public PageManager(string docpath)
        {
            DocPath = docpath;
            PageNum = 0;
            IsPdf = false;
        }

        public async Task<BitmapSource> GetImage(int w, int h)
        {
            // A zero size is only logged and rendering goes on; the image path then returns the
            // bitmap at its own size.
            if ( w == 0 || h == 0 )
            {
                Logger.Error($"Unexpected size in GetImage {w}x{h}");
            }
            // Check memory cache first
            lock ( _rendereds )
            {
                if ( _rendereds.ContainsKey(this) )
                {
                    BitmapSource cached = _rendereds[this];
                    // A cached bitmap at least as large as the request is returned unscaled, e.g.
                    // an 800x600 entry also answers a 400x300 request.
                    if ( (int)cached.Width >= w && (int)cached.Height >= h )
                    {
                        return cached;
                    }
                }
            }

            // Render if not in cache
            BitmapSource rendered;
            try
            {
                if ( IsPdf )
                {
                    // Relies on the constructor having stored this path's document in the static
                    // map.
                    PdfDocument doc = _pdfDocs[DocPath];

                    using ( PdfPage page = doc.GetPage(PageNum) )
                    {
                        rendered = await PageToBitmapAsync(page, w, h);
                    }
                }
                else
                {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not held open,
                    // and Freeze lets the bitmap be used from other threads.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.CreateOptions = BitmapCreateOptions.None;
                    image.UriSource = new Uri(DocPath);
                    image.EndInit();
                    image.Freeze();

                    if ( w == 0 || h == 0 || (int)image.Width == w && (int)image.Height == h )
                    {
                        rendered = image;
                    }
                    else
                    {
                        rendered = BitmapToBitmap(image, w, h);
                        rendered.Freeze();
                    }
                }
            }
            catch ( OutOfMemoryException ex )
            {
                Logger.Error(ex);
                GC.Collect();
                return null;
            }
            catch ( Exception ex )
            {
                Logger.Error(ex);
                return null;
            }

            // Add to memory cache
            lock ( _rendereds )
            {
                // The sequence can hold stale or repeated entries, for example when a page is
                // re-rendered at a larger size and appended again. Entries no longer in the
                // dictionary are dropped without reducing the count.
                while ( _rendereds.Count >= CacheSize )
                {
                    PageManager seqtop = _renderedsSeq[0];
                    _renderedsSeq.RemoveAt(0);
                    if ( !_rendereds.ContainsKey(seqtop) )
                    {
                        continue;
                    }
                    _rendereds.Remove(seqtop);
                }
                _rendereds[this] = rendered;
                _renderedsSeq.Add(this);
            }
            return rendered;
        }

        // Resize (same ratio)
        private BitmapSource BitmapToBitmap(BitmapSource src, int w = 0, int h = 0)
        {
            if ( w < 0 || h < 0 )
            {
                // undefined size
                return new TransformedBitmap(src, new TranslateTransform());
            }
            else
            {
                double bmpasp = (double)src.PixelWidth / (double)src.PixelHeight;
                double winasp = (double)w / (double)h;
                double dw, dh;
                double rendered_dpi = 96;   // Loaded bitmaps are always 96dpi?
                double scale = 1.0;
                // Example: a 1000x500 source (aspect 2) with a 400x400 target (aspect 1) takes the
                // width branch. Because 1000 > 400, the canvas grows to 1000x1000 and the image is
                // drawn at 1000x500; the source is never shrunk.
                if ( bmpasp < winasp )
                {
                    // fit to h
                    if ( src.PixelHeight > h )
                    {
                        dh = src.PixelHeight;
                        h = (int)dh;
                        w = (int)(dh * winasp);
                    }
                    else
                    {
                        // A source smaller than the target is scaled up, e.g. 200x100 into 400x400
                        // gives dh = 200 when fitting by width, or dh = 400 here.
                        dh = h;
                    }
                    dw = dh * bmpasp;
                }
                else
                {
                    // fit to w
                    if ( src.PixelWidth > w )
                    {
                        dw = src.PixelWidth;
                        w = (int)dw;
                        h = (int)(dw / winasp);
                    }
                    else
                    {
                        dw = w;
                    }
                    dh = dw / bmpasp;
                }
                // Make new source bitmap
                RenderTargetBitmap target = new RenderTargetBitmap(w, h, rendered_dpi, rendered_dpi, PixelFormats.Pbgra32);
                DrawingVisual drawing = new DrawingVisual();

                using ( DrawingContext context = drawing.RenderOpen() )
                {
                    // scale is fixed at 1.0, so the rectangle is exactly dw x dh.
                    context.DrawImage(src, new Rect(0, 0, dw * scale, dh * scale));
                }
                target.Render(drawing);
                target.Freeze();
                return target;
            }
        }

        // Renders PDF page to BitmapImage
        private async Task<BitmapSource> PageToBitmapAsync(PdfPage page, int w = 0, int h = 0)
        {
            using ( InMemoryRandomAccessStream stream = new InMemoryRandomAccessStream() )
            {
                // If we're doing a native resize, let WinRT render the image at a smaller scale. Resizeing afterwards gives much smoother (aKa accurate) results.
                if ( w >= 0 && h >= 0 )
                {
                    PdfPageRenderOptions renderoptions = new PdfPageRenderOptions();

                    // Determine render target size from the page aspect.
                    double asp = page.Size.Width / page.Size.Height;
                    int asw = (int)(h * asp);
                    int ash = (int)(w / asp);
                    if ( ash > h )
                    {
                        // a bit peculiar code, but I think this improves rendering result
                        renderoptions.DestinationHeight = (uint)h;
                        renderoptions.DestinationWidth = (uint)asw;
                    }
                    else
                    {
                        // a bit peculiar code, but I think this improves rendering result
                        renderoptions.DestinationHeight = (uint)ash;
                        renderoptions.DestinationWidth = (uint)w;
                    }

                    await page.RenderToStreamAsync(stream, renderoptions);
                }
                else
                {
                    // we want exact page size (no resize)
                    await page.RenderToStreamAsync(stream);
                }

                // The BitmapImage is created on the UI thread. OnLoad decodes the stream before
                // the using block disposes it, and Freeze lets the result cross threads.
                return Application.Current.Dispatcher.Invoke(() =>
                {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.CreateOptions = BitmapCreateOptions.None;
                    image.StreamSource = stream.AsStream();
                    image.EndInit();
                    image.Freeze();
                    return image;
                });
            }
        }

        // Save page to directory
        public void Save(JsonObject config, string filesdir, int pagenum, Dictionary<string, int> savedDocuments)
        {
            // The lock covers the shared map while several pages are saved concurrently, so the
            // check, number assignment and copy are atomic.
            lock ( savedDocuments )
            {
                if ( IsPdf )
                {
                    int docno;
                    if ( !savedDocuments.ContainsKey(DocPath) )
                    {
                        // Documents are numbered 0, 1, 2… in the order they are first seen, so
                        // every page of one PDF points to a single copied file.
                        docno = savedDocuments.Count;
                        // File.Copy without overwrite throws if the destination already exists.
                        File.Copy(DocPath, Path.Combine(filesdir, $"Document{docno:00}.pdf"));
                        savedDocuments[DocPath] = docno;
                    }
                    else
                    {
                        docno = savedDocuments[DocPath];
                    }
                    config.Add("Document", JsonValue.CreateNumberValue(docno));
                    config.Add("DocumentPage", JsonValue.CreateNumberValue(PageNum));
                }
                else
                {
                    // An image page is always copied to a .png name based on its page index,
                    // whatever its original extension; the "00" format gives 03 for page 3 and 123
                    // for page 123.
                    File.Copy(DocPath, Path.Combine(filesdir, $"Image{pagenum:00}.png"));
                }
            }
        }

        // Load page from directory
        public static async Task<PageManager> Parse(JsonObject config, string filesdir, int pagenum, Dictionary<int, PdfDocument> loadedDocuments)
        {
            // An image file for this page takes precedence over any Document entry in the config.
            string path = Path.Combine(filesdir, $"Image{pagenum:00}.png");
            if ( File.Exists(path) )
            {
                return new PageManager(path);
            }
            else if ( config.ContainsKey("Document") )
            {
                int docno = (int)config["Document"].GetNumber();
                uint pageno = (uint)config["DocumentPage"].GetNumber();
                path = Path.Combine(filesdir, $"Document{docno:00}.pdf");
                PdfDocument doc;
                // loadedDocuments lets pages of the same PDF share one loaded document during a
                // load; null is returned when neither an image nor a Document key is found.
                if ( !loadedDocuments.ContainsKey(docno) )
                {
                    StorageFile file = await StorageFile.GetFileFromPathAsync(path);
                    doc = await PdfDocument.LoadFromFileAsync(file);
                    loadedDocuments[docno] = doc;
                }
                else
                {
                    doc = loadedDocuments[docno];
                }
                return new PageManager(path, doc, pageno);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// async void: callers cannot await completion. CreateNew throws if the file already
        /// exists. When the page cannot be rendered, GetImage has logged why and no file is
        /// written.
        /// </summary>
        public async void SaveImage(string path, int w, int h)
        {
            var encoder = new PngBitmapEncoder();
            // A cached bitmap larger than w x h may be returned, so the PNG can be larger than
            // requested.
            var image = await GetImage(w, h);
            if ( image == null )
            {
                return;
            }
            encoder.Frames.Add(BitmapFrame.Create(image));
            using ( var filestream = new FileStream(path, FileMode.CreateNew) )
            {
                encoder.Save(filestream);
            }
        }
    }
}
