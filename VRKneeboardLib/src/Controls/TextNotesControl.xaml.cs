/*
 * Presents a list of text pages through a single TextBox: only the selected page's text lives in
 * TextControl, and switching pages through SelectedPageIndex writes the TextBox back into the old
 * page before loading the new one. Bookmarks are tabs that each remember a page index and a scale,
 * and inserting or deleting a page through AddNewPage or DeletePage renumbers them so they keep
 * pointing at the same page. Zooming and panning change one ScaleTransform on the TextBox (its
 * factors and its center), and zoom and pan buttons report the new view through ViewChanged.
 * Button functions arrive through ProcessFunction, and zoom and pan keep repeating on a
 * thread-pool timer while held. Save and Parse move pages, bookmarks and the page-number setting
 * to and from a JSON object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using log4net;
using Windows.Data.Json;
using VRKneeboardLib;
using VRKneeboardLib.Controls;

namespace VRKneeboardLib.Controls
{
    /// <summary>
    /// user notes control
    /// </summary>
    public partial class TextNotesControl : UserControl, IKneeboardControl, IDisposable
    {
        public FrameworkElement ContentElement => TextControl;
        public bool FitToCurve { get; set; }
        public bool Editable
        {
            get => TextControl.IsEnabled;
            set => TextControl.IsEnabled = value;
        }

        public event PageAddedHandler PageAdded;
        public event PageDeletedHandler PageDeleted;
        public event PageChangedHandler PageChanged;

        public event ViewChangedHandler ViewChanged;
        public event CursorMovedHandler CursorMoved;
        public event StrokesChangedHandler ContentChanged;
        public event RawPointsChangedHandler RawPointsChanged;
        /// <summary>
        /// True only while a bookmark's page and scale are being applied, so the page switch and
        /// scale change it causes do not clear the bookmark selection that started them.
        /// </summary>
        private bool BookmarkSwitching { get; set; }
        /// <summary>
        /// -1 means no page is selected; SelectedPage then returns null.
        /// </summary>
        private int _selectedPageIndex = -1;
        public int SelectedPageIndex
        {
            get => _selectedPageIndex;
            // Deactivating the old page stores the TextBox text into it before the index moves,
            // because UpdatePageContent writes to whichever page SelectedPage names at that
            // moment. The value must be a valid index of Pages, as Pages[value] is read directly.
            // Setting the same index again still reloads the page and resets the zoom.
            set
            {
                if (_selectedPageIndex >= 0 && SelectedPageIndex < Pages.Count)
                {
                    DeactivatePage(Pages[SelectedPageIndex]);
                }
                _selectedPageIndex = value;
                ActivatePage(Pages[value]);
                // Outside a bookmark switch the bookmark selection is cleared, so no tab stays
                // highlighted for a view it no longer matches.
                if (!BookmarkSwitching)
                {
                    Bookmarks.SelectedIndex = -1;
                }
            }
        }

        public TextPage SelectedPage
        {
            get
            {
                if (SelectedPageIndex >= 0)
                {
                    return Pages[SelectedPageIndex];
                }
                return null;
            }
        }

        /// <summary>
        /// The selected page's Text can lag behind the TextBox until the page is deactivated or
        /// Save runs.
        /// </summary>
        public List<TextPage> Pages { get; } = new List<TextPage>();
        /// <summary>
        /// Read only in the constructor, so a later change affects only controls created
        /// afterwards.
        /// </summary>
        public static int TextFontSize { get; set; } = 15;
        public static readonly GridLength GridLengthMenuSize = new GridLength(MenuSize); // width of the text input bar
        public static readonly DependencyProperty BookmarksStripPlacementProperty =
            DependencyProperty.Register("BookmarksStripPlacement", typeof(Dock), typeof(TextNotesControl), new FrameworkPropertyMetadata(Dock.Right));
        public static readonly DependencyProperty PageNumberVisibilityProperty =
            DependencyProperty.Register("PageNumberVisibility", typeof(Visibility), typeof(TextNotesControl), new FrameworkPropertyMetadata(Visibility.Visible));
        /// <summary>
        /// Default row 2 matches the default true of BottomBar.
        /// </summary>
        public static readonly DependencyProperty BarRowProperty =
            DependencyProperty.Register("BarRow", typeof(int), typeof(TextNotesControl), new FrameworkPropertyMetadata(2));
        public static readonly DependencyProperty BottomBarProperty =
            DependencyProperty.Register("BottomBar", typeof(bool), typeof(TextNotesControl), new FrameworkPropertyMetadata(true, BottomBarPropertyChanged));

        public Dock BookmarksStripPlacement
        {
            get => (Dock)GetValue(BookmarksStripPlacementProperty);
            set => SetValue(BookmarksStripPlacementProperty, value);
        }

        public Visibility PageNumberVisibility
        {
            get => (Visibility)GetValue(PageNumberVisibilityProperty);
            set => SetValue(PageNumberVisibilityProperty, value);
        }

        public int BarRow
        {
            get => (int)GetValue(BarRowProperty);
            private set => SetValue(BarRowProperty, value);
        }

        public bool BottomBar
        {
            get => (bool)GetValue(BottomBarProperty);
            // Both this setter and BottomBarPropertyChanged map true to row 2 and false to row 0;
            // the callback also covers values set through bindings or styles, which bypass this
            // CLR setter.
            set
            {
                SetValue(BottomBarProperty, value);
                BarRow = value ? 2 : 0;
            }
        }

        private static void BottomBarPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextNotesControl control)
            {
                control.BarRow = (bool)e.NewValue ? 2 : 0;
            }
        }

        /// <summary>
        /// -1 marks a control with no kneeboard; AttachPenTablet and DetachPenTablet then do
        /// nothing.
        /// </summary>
        public int KneeboardId { get; set; } = -1;
        /// <summary>
        /// Carried by every event this control raises; Parse replaces it with the stored id.
        /// </summary>
        public Guid PanelGuid { get; private set; } = Guid.NewGuid();
        public BitmapSource FormBackground { get; private set; }

        public bool IsActive { get; set; } = true;
        public bool Zoomed { get; set; }
        public bool GestureEnabled { get; set; } = KneeboardPanel.Pen_InvertDrawGesture;
        public const double TabSize = 36; // tabs width
        public const double MenuSize = 100; // width of the text input bar
        public double MaxZoom { get; } = 16;
        /// <summary>
        /// TextControl renders through Transform, whose only child is Scale; zoom and pan both
        /// change Scale alone, its factors and its center.
        /// </summary>
        private readonly TransformGroup Transform = new TransformGroup();
        private readonly ScaleTransform Scale = new ScaleTransform(1, 1);
        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Zoom and pan functions currently held down; only the keys are used. Access is guarded by
        /// locking the dictionary itself, since the timer callback reads it from a thread-pool
        /// thread.
        /// </summary>
        private readonly Dictionary<ButtonFunction, bool> repeatingFunctions = new Dictionary<ButtonFunction, bool>();
        /// <summary>
        /// Pending one-shot timer, or null when no repetition is scheduled, which is how
        /// HandleRepeatingFunction avoids starting a second chain.
        /// </summary>
        private Timer repTimer;
        // Set on the timer thread while Repetition replays the held functions, so the replay
        // does not add back a function that was released meanwhile.
        [ThreadStatic]
        private static bool repeating;

        /// <summary>
        /// Scale goes into Transform before Transform is assigned to the TextBox, and
        /// InitializeComponent must run before TextControl is touched.
        /// </summary>
        public TextNotesControl()
        {
            Transform.Children.Add(Scale);

            // form initialization
            InitializeComponent();
            TextControl.FontSize = TextFontSize;
            TextControl.RenderTransform = Transform;

            Loaded += TextNotesControl_Loaded;
            VrkDynamicRenderer.InitInjector();
        }

        /// <summary>
        /// Sets the center of Scale; this center is the only pan state, which is why
        /// GetContentTranslateTransform returns null.
        /// </summary>
        private void SetTranslation(double x, double y)
        {
            Scale.CenterX = x;
            Scale.CenterY = y;
            if (!BookmarkSwitching)
            {
                Bookmarks.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Copies all four values from the given transform, used to restore a bookmark's view; it
        /// raises no ViewChanged and leaves Zoomed unchanged.
        /// </summary>
        private void SetScale(ScaleTransform scale)
        {
            Scale.CenterX = scale.CenterX;
            Scale.CenterY = scale.CenterY;
            Scale.ScaleX = scale.ScaleX;
            Scale.ScaleY = scale.ScaleY;
            if (!BookmarkSwitching)
            {
                Bookmarks.SelectedIndex = -1;
            }
        }

        private void SetScale(double scaleX, double scaleY)
        {
            Scale.ScaleX = scaleX;
            Scale.ScaleY = scaleY;
            if (!BookmarkSwitching)
            {
                Bookmarks.SelectedIndex = -1;
            }
        }
        /// <summary>
        /// Top-left corner of ActiveArea expressed in this control's coordinates.
        /// </summary>
        public Point GetContentOffset()
        {
            // where inside this panel is the canvas?
            return ActiveArea.TranslatePoint(new Point(0, 0), this);
        }

        /// <summary>
        /// Reports the initial view once layout exists, so listeners get InkDocker's rendered size
        /// at scale 1.
        /// </summary>
        private void TextNotesControl_Loaded(object sender, RoutedEventArgs e)
        {
            OnViewChanged(InkDocker.RenderSize, Scale);
        }

        /// <summary>
        /// KneeboardId is set before AttachPenTablet, which does nothing while the id is -1.
        /// </summary>
        public void Activate(int kbid)
        {
            KneeboardId = kbid;
            AttachPenTablet();
            IsActive = true;
        }

        /// <summary>
        /// With IsActive false, OnCursorMove drops stylus positions.
        /// </summary>
        public void Deactivate()
        {
            DetachPenTablet();
            IsActive = false;
        }

        public ScaleTransform GetContentScaleTransform()
        {
            return Scale;
        }

        public TranslateTransform GetContentTranslateTransform()
        {
            return null;
        }


        /// <summary>
        /// Page-up and page-down scroll the TextBox by one line; they do not change pages.
        /// </summary>
        private void ScrollDown()
        {
            TextControl.LineDown();
        }

        private void ScrollUp()
        {
            TextControl.LineUp();
        }

        /// <summary>
        /// Only the upper bound is checked here; indexes at or beyond Pages.Count are ignored.
        /// </summary>
        public void SetPage(int page)
        {
            if (page < Pages.Count)
            {
                SelectedPageIndex = page;
            }
        }

        public void OnPageChanged(int page)
        {
            PageChanged?.Invoke(this, new PageChangedEventArgs(PanelGuid, page));
        }

        public void OnViewChanged(Size size, ScaleTransform scale)
        {
            ViewChanged?.Invoke(this, new ViewChangedEventArgs(PanelGuid, (float)size.Width, (float)size.Height, (float)scale.ScaleX, (float)scale.ScaleY, (float)scale.CenterX, (float)scale.CenterY));
        }

        /// <summary>
        /// Cycles forward: from no selection (-1) it picks the first tab, and from the last it
        /// wraps to the first. With 3 tabs, -1 becomes 0 and 2 becomes 0.
        /// </summary>
        public void NextBookmark()
        {
            if (Bookmarks.Items.Count <= 0)
            {
                return;
            }
            if (Bookmarks.SelectedIndex < Bookmarks.Items.Count - 1)
            {
                Bookmarks.SelectedIndex++;
                return;
            }
            Bookmarks.SelectedIndex = 0;
        }

        /// <summary>
        /// Cycles backward; both no selection (-1) and the first tab wrap to the last. With 3 tabs,
        /// 0 becomes 2 and -1 becomes 2.
        /// </summary>
        public void PreviousBookmark()
        {
            if (Bookmarks.Items.Count <= 0)
            {
                return;
            }
            if (Bookmarks.SelectedIndex > 0)
            {
                Bookmarks.SelectedIndex--;
                return;
            }
            Bookmarks.SelectedIndex = Bookmarks.Items.Count - 1;
        }

        /// <summary>
        /// The menu item's DataContext is taken as the tab's header TextBlock, so renaming edits
        /// the shown title in place; a cancelled dialog keeps the old text.
        /// </summary>
        private void BookmarkRename_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem)
            {
                TextBlock title = (sender as MenuItem).DataContext as TextBlock;
                InputDialog idlg = new InputDialog("Please enter new bookmark title:", title.Text)
                {
                    Owner = Application.Current.MainWindow
                };
                if (idlg.ShowDialog() == true)
                {
                    title.Text = idlg.Answer;
                }
                return;
            }
        }

        /// <summary>
        /// The search starts at the second tab, since the first cannot move up; the matching tab is
        /// removed and reinserted one place earlier.
        /// </summary>
        private void BookmarkMoveUp_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem)
            {
                TextBlock title = (sender as MenuItem).DataContext as TextBlock;
                for (int i = 1; i < Bookmarks.Items.Count; i++)
                {
                    if (Bookmarks.Items[i] is BookmarkTabItem item && item.Header == title)
                    {
                        Bookmarks.Items.RemoveAt(i);
                        Bookmarks.Items.Insert(i - 1, item);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// The search stops before the last tab, which cannot move down.
        /// </summary>
        private void BookmarkMoveDown_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem)
            {
                TextBlock title = (sender as MenuItem).DataContext as TextBlock;
                for (int i = 0; i < Bookmarks.Items.Count - 1; i++)
                {
                    if (Bookmarks.Items[i] is BookmarkTabItem item && item.Header == title)
                    {
                        Bookmarks.Items.RemoveAt(i);
                        Bookmarks.Items.Insert(i + 1, item);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// AddedItems is empty when the selection is cleared, as DeleteBookmark_Click does with -1.
        /// The page switch runs first because ActivatePage resets the zoom to 1; the bookmark's
        /// scale is applied after it, and BookmarkSwitching keeps both steps from clearing the
        /// selection.
        /// </summary>
        private void Bookmark_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0)
            {
                return;
            }
            object item = e.AddedItems[0];
            if (!(item is BookmarkTabItem))
            {
                return;
            }
            BookmarkTabItem bookmark = item as BookmarkTabItem;
            BookmarkSwitching = true;
            SelectedPageIndex = bookmark.Bookmark.Page;
            SetScale(bookmark.Bookmark.Scale);
            BookmarkSwitching = false;
        }

        /// <summary>
        /// Moves the selection off the page first, then removes it and adjusts indices so the same
        /// page stays shown. With pages A,B,C and C shown, deleting B lowers the index from 2 to 1
        /// without reloading C, while deleting C selects B at index 1. Bookmarks on the removed
        /// page are dropped and later ones shift down by one.
        /// </summary>
        public void DeletePage(int page)
        {
            if (page == SelectedPageIndex)
            {
                // With the first page shown, a blank page is appended if it is the only one, page
                // 1 is shown, and the index is then set to 0 directly because page 1 becomes page
                // 0 once page 0 is removed. With A,B: B is shown, A is removed, and index 0 points
                // to B.
                if (page == 0)
                {
                    // the first page
                    // do not delete, just select the second one
                    if (Pages.Count == 1)
                    {
                        AddNewPage(-1, "");
                    }
                    SelectedPageIndex++;
                    _selectedPageIndex = 0;
                }
                // last page
                else if (page == Pages.Count - 1)
                {
                    SelectedPageIndex = Pages.Count - 2;
                }
                else
                {
                    // A middle page: the previous page is shown, and its index is unaffected by
                    // removing a later one.
                    SelectedPageIndex--;
                }
            }
            else if (page < SelectedPageIndex)
            {
                // The shown page keeps its content and only its position drops, so the field is
                // set without reloading the page.
                _selectedPageIndex--;
            }
            Pages.RemoveAt(page);

            // Matching tabs are collected first and removed afterwards, because Items cannot be
            // changed while it is being enumerated.
            List<BookmarkTabItem> deleting = new List<BookmarkTabItem>();
            foreach (object item in Bookmarks.Items)
            {
                if (item is BookmarkTabItem bookmark)
                {
                    if (bookmark.Bookmark.Page == page)
                    {
                        deleting.Add(bookmark);
                    }
                    else if (bookmark.Bookmark.Page > page)
                    {
                        bookmark.Bookmark.Page -= 1;
                    }
                }
            }
            foreach (BookmarkTabItem item in deleting)
            {
                Bookmarks.Items.Remove(item);
            }
            PageDeleted?.Invoke(this, new PageDeletedEventArgs(PanelGuid, page));
        }

        private void AddBookmark_Click(object sender, RoutedEventArgs e)
        {
            // Titles are numbered by tab count, so with 2 tabs the new one is "#3". The bookmark
            // stores the current page index and Scale.
            string header = string.Format("#{0}", Bookmarks.Items.Count + 1);
            if (SelectedPage == null)
            {
                // cannot create a bookmark, there are no pages
                return;
            }
            NotesBookmark bookmark = new NotesBookmark(SelectedPageIndex, Scale);
            Bookmarks.Items.Add(new BookmarkTabItem(header, bookmark));
            Bookmarks.SelectedIndex = Bookmarks.Items.Count - 1; // select the new added bookmark
        }

        private void DeleteBookmark_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the selection afterwards leaves no tab highlighted; the shown page and zoom
            // stay as they are.
            if (Bookmarks.SelectedIndex >= 0)
            {
                Bookmarks.Items.RemoveAt(Bookmarks.SelectedIndex);
                Bookmarks.SelectedIndex = -1;
            }
        }

        private void DeletePage_Click(object sender, RoutedEventArgs e)
        {
            DeletePage(SelectedPageIndex);
        }

        public void AddNewPage(int page)
        {
            // Passes null as content, unlike the empty string the two-argument overload defaults
            // to.
            AddNewPage(page, null);
        }

        /// <summary>
        /// A negative pos appends; otherwise the page is inserted at pos and later indices move up.
        /// Example: pages A,B with B shown at index 1; inserting at 1 gives A,N,B and the index
        /// becomes 2, still B, with no reload. PageAdded reports the final position.
        /// </summary>
        public void AddNewPage(int pos = -1, string content = "")
        {
            // always add a new page
            TextPage page = new TextPage(content);
            if (pos < 0)
            {
                Pages.Add(page);
                pos = Pages.Count - 1;
            }
            else
            {
                Pages.Insert(pos, page);
                // The shown page and the bookmarks at or after pos move up one place.
                if (pos <= _selectedPageIndex)
                {
                    _selectedPageIndex++;
                }
                foreach (object item in Bookmarks.Items)
                {
                    if (item is BookmarkTabItem bookmark && bookmark.Bookmark.Page >= pos)
                    {
                        bookmark.Bookmark.Page += 1;
                    }
                }
            }
            PageAdded?.Invoke(this, new PageAddedEventArgs(PanelGuid, pos));
            // Selects index 0, not necessarily the new page; the two agree when the list was
            // empty, which is how LoadText and DetachPages show their new page.
            if (SelectedPageIndex < 0)
            {
                SelectedPageIndex = 0;
            }
        }

        private void ClearPageText_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedPageIndex >= 0)
            {
                SelectedPage.Text = "";
            }
        }

        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (TextPage page in Pages)
            {
                page.Text = "";
            }
        }

        private void TogglePageNumbers_Click(object sender, RoutedEventArgs e)
        {
            // Hidden rather than Collapsed is the off state; Save and Parse map the two values to
            // a boolean.
            if (PageNumberVisibility == Visibility.Visible)
            {
                PageNumberVisibility = Visibility.Hidden;
            }
            else
            {
                PageNumberVisibility = Visibility.Visible;
            }
        }

        private void Down_Click(object sender, RoutedEventArgs e)
        {
            ScrollDown();
        }

        private void Up_Click(object sender, RoutedEventArgs e)
        {
            ScrollUp();
        }

        /// <summary>
        /// Both contact and in-air stylus moves of this control's kneeboard feed
        /// PenTablet_StylusMove; nothing happens while KneeboardId is -1.
        /// </summary>
        public void AttachPenTablet()
        {
            if (KneeboardId == -1)
            {
                return;
            }
            // Activate and ActivatePage both attach; removing first keeps one subscription, which
            // DetachPenTablet removes.
            DetachPenTablet();
            VrkTabletRouter.GetEventHelper(KneeboardId).StylusMove += PenTablet_StylusMove;
            VrkTabletRouter.GetEventHelper(KneeboardId).StylusInAirMove += PenTablet_StylusMove;
        }

        public void DetachPenTablet()
        {
            if (KneeboardId == -1)
            {
                return;
            }
            VrkTabletRouter.GetEventHelper(KneeboardId).StylusMove -= PenTablet_StylusMove;
            VrkTabletRouter.GetEventHelper(KneeboardId).StylusInAirMove -= PenTablet_StylusMove;
        }

        /// <summary>
        /// Text is loaded before TextChanged is subscribed, so showing a page does not raise
        /// ContentChanged. The zoom is reset to 1 without a ViewChanged, and PageChanged reports
        /// the page's position in Pages.
        /// </summary>
        private void ActivatePage(TextPage page)
        {
            TextControl.Text = page.Text;
            TextControl.TextChanged += TextControl_TextChanged;
            AttachPenTablet();
            InvalidateArrange();
            ZoomReset(false);
            OnPageChanged(Pages.IndexOf(page));
        }

        /// <summary>
        /// The text is saved while the page is still SelectedPage, and unsubscribing before the
        /// TextBox is cleared keeps the clearing from raising ContentChanged. Null, meaning no page
        /// shown, is ignored.
        /// </summary>
        private void DeactivatePage(TextPage page)
        {
            if (page == null)
            {
                return;
            }
            TextControl.TextChanged -= TextControl_TextChanged;
            UpdatePageContent(page);
            TextControl.Text = "";
            DetachPenTablet();
        }

        /// <summary>
        /// Writes the TextBox text into whatever SelectedPage is at call time, on the dispatcher
        /// thread, so callers run it before changing the selected index.
        /// </summary>
        private void UpdatePageContent(TextPage page)
        {
            Dispatcher.Invoke(() =>
            {
                if (SelectedPage != null)
                {
                    SelectedPage.Text = TextControl.Text;
                }
            });
        }

        /// <summary>
        /// The handler only schedules the work: after a 10 ms delay, ContentChanged reports the
        /// page index selected at that later moment.
        /// </summary>
        private void TextControl_TextChanged(object sender, TextChangedEventArgs e)
        {
            // allow the line count to update first
            Action action = new Action(async () =>
            {
                await Task.Delay(10);
                OnContentChanged();
            });
            Dispatcher.BeginInvoke(action);
        }

        private void OnContentChanged()
        {
            ContentChanged?.Invoke(this, new ContentChangedEventArgs(PanelGuid, SelectedPageIndex));
        }
        public Task LoadText(string text)
        {
            // All pages are replaced by one page holding the text. The shown page is deactivated
            // first, and the index -1 lets AddNewPage select and show the new page.
            DeactivatePage(SelectedPage);
            _selectedPageIndex = -1;
            Pages.Clear();
            AddNewPage(0, text);
            // already did it
            return Task.CompletedTask;
        }

        /// <summary>
        /// UpdatePageContent runs first because the shown page's latest edits may exist only in the
        /// TextBox. Each page is saved with its position i, and each bookmark with its tab title
        /// under "Name".
        /// </summary>
        public void Save(JsonObject config, string dir, bool strokes)
        {
            JsonArray pages = new JsonArray();
            config["PageNumbers"] = JsonValue.CreateBooleanValue(PageNumberVisibility == Visibility.Visible);
            // save contents
            UpdatePageContent(SelectedPage);
            for (int i = 0; i < Pages.Count; i++)
            {
                TextPage page = Pages[i];
                JsonObject pg = new JsonObject();
                page.Save(pg, dir, i);
                pages.Add(pg);
            }
            config.Add("Pages", pages);

            // save bookmarks
            JsonArray bookmarks = new JsonArray();
            for (int i = 0; i < Bookmarks.Items.Count; i++)
            {
                BookmarkTabItem item = Bookmarks.Items[i] as BookmarkTabItem;
                JsonObject bk = new JsonObject{{ "Name", JsonValue.CreateStringValue(item.Title) }};
                item.Bookmark.Save(bk, dir);
                bookmarks.Add(bk);
            }
            config.Add("Bookmarks", bookmarks);
        }

        /// <summary>
        /// Builds a control from data written by Save. KneeboardId is set in the initializer so
        /// selecting the first page at the end can attach the stylus events; with no pages the
        /// index stays -1. PageNumbers is optional, while Pages and Bookmarks are read without a
        /// presence check.
        /// </summary>
        public static TextNotesControl Parse(JsonObject config, string filesdir, Guid guid, int kbid)
        {
            TextNotesControl c = new TextNotesControl()
            {
                PanelGuid = guid,
                KneeboardId = kbid,
            };
            c.Pages.Clear();
            if (config.ContainsKey("PageNumbers"))
            {
                c.PageNumberVisibility = config["PageNumbers"].GetBoolean() ? Visibility.Visible : Visibility.Hidden;
            }

            // optional background image
            string bgfile = Path.Combine(filesdir, "FormBackground.png");
            if (File.Exists(bgfile))
            {
                using (FileStream fs = new FileStream(bgfile, FileMode.Open))
                {
                    // OnLoad decodes the whole image while the stream is open, so the bitmap stays
                    // usable after the using block closes the file; only the first frame is kept.
                    BitmapDecoder decoder = BitmapDecoder.Create(fs, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    c.FormBackground = decoder.Frames[0];
                }
            }

            JsonArray pages = config["Pages"].GetArray();
            for (int i = 0; i < pages.Count; i++)
            {
                TextPage page = TextPage.Parse(pages[i].GetObject(), filesdir, i);
                c.Pages.Add(page);
            }
            JsonArray bookmarks = config["Bookmarks"].GetArray();
            for (int i = 0; i < bookmarks.Count; i++)
            {
                JsonObject b = bookmarks[i].GetObject();
                string name = b["Name"].GetString();
                NotesBookmark bk = NotesBookmark.Parse(b);
                c.Bookmarks.Items.Add(new BookmarkTabItem(name, bk));
            }

            if (c.Pages.Count > 0)
            {
                c.SelectedPageIndex = 0; // select first page
            }
            return c;
        }

        /// <summary>
        /// For the shown page the TextBox is written, which raises TextChanged and, 10 ms later,
        /// ContentChanged; that text reaches the page on deactivation or Save. Other pages get
        /// their Text set directly. Content that is not a string becomes null text.
        /// </summary>
        public void SetContents(int page, object content)
        {
            string text = content as string;
            if (page >= Pages.Count)
            {
                return;
            }
            if (page == SelectedPageIndex)
            {
                TextControl.Text = text;
            }
            else
            {
                Pages[page].Text = text;
            }
        }

        /// <summary>
        /// Returns to scale 1 with the center at the origin. ActivatePage passes false, so a page
        /// switch raises no ViewChanged.
        /// </summary>
        private void ZoomReset(bool notify = true)
        {
            Dispatcher.Invoke(() =>
            {
                SetScale(1,1);
                SetTranslation(0, 0);
                Zoomed = false;
                if (notify)
                {
                    OnViewChanged(InkDocker.RenderSize, Scale);
                }
            });
        }

        /// <summary>
        /// Steps up 0.5 per call, capped at MaxZoom (16): 1 becomes 1.5, 15.8 becomes 16. Both
        /// factors derive from ScaleX, so the two axes come out equal.
        /// </summary>
        private void ZoomIn()
        {
            Dispatcher.Invoke(() =>
            {
                double zoomx = Scale.ScaleX + 0.5;
                if (zoomx > MaxZoom)
                {
                    zoomx = MaxZoom;
                }
                double zoomy = Scale.ScaleX + 0.5;
                if (zoomy > MaxZoom)
                {
                    zoomy = MaxZoom;
                }
                SetScale(zoomx, zoomy);
                Zoomed = true;
                OnViewChanged(InkDocker.RenderSize, Scale);
            });
        }

        /// <summary>
        /// Steps down 0.5; a result under 1 triggers a full reset instead, which also recenters.
        /// From 1.5 the scale becomes 1.0 and stays marked Zoomed; from 1.0 the next call resets.
        /// </summary>
        private void ZoomOut()
        {
            Dispatcher.Invoke(() =>
            {
                double zoomx = Scale.ScaleX - 0.5;
                double zoomy = Scale.ScaleX - 0.5;
                if (zoomx < 1 || zoomy < 1)
                {
                    ZoomReset();
                    return;
                }
                SetScale(zoomx, zoomy);
                Zoomed = true;
                OnViewChanged(InkDocker.RenderSize, Scale);
            });
        }

        /// <summary>
        /// Moves the scale center by a fraction of the rendered width or height divided by the
        /// zoom, so steps shrink as zoom grows: with width 400 and x of 0.25, the center moves 50
        /// at scale 2 and 25 at scale 4. Ignored while not Zoomed.
        /// </summary>
        private void PanNormalized(double x, double y)
        {
            Dispatcher.Invoke(() =>
            {
                if (Zoomed)
                {
                    double xx = Scale.CenterX - (x * InkDocker.RenderSize.Width / Scale.ScaleX);
                    double yy = Scale.CenterY - (y * InkDocker.RenderSize.Height / Scale.ScaleY);
                    SetTranslation(xx, yy);
                    OnViewChanged(InkDocker.RenderSize, Scale);
                }
            });
        }

        /// <summary>
        /// Scroll, reset and bookmark functions act only on press. Zoom and pan act on press and
        /// also go to HandleRepeatingFunction on both press and release, which starts or stops
        /// their repetition. Functions not listed here are ignored.
        /// </summary>
        public void ProcessFunction(ButtonFunction fun, bool on)
        {
            switch (fun)
            {
                case ButtonFunction.PAGE_UP:
                    if (on)
                    {
                        ScrollUp();
                    }
                    break;
                case ButtonFunction.PAGE_DOWN:
                    if (on)
                    {
                        ScrollDown();
                    }
                    break;
                case ButtonFunction.ZOOM_RESET:
                    if (on)
                    {
                        ZoomReset();
                    }
                    break;
                case ButtonFunction.ZOOM_IN:
                    if (on)
                    {
                        ZoomIn();
                    }
                    HandleRepeatingFunction(fun, on);
                    break;
                case ButtonFunction.ZOOM_OUT:
                    if (on)
                    {
                        ZoomOut();
                    }
                    HandleRepeatingFunction(fun, on);
                    break;
                case ButtonFunction.PAN_LEFT:
                    if (on)
                    {
                        PanNormalized(0.25, 0);
                    }
                    HandleRepeatingFunction(fun, on);
                    break;
                case ButtonFunction.PAN_RIGHT:
                    if (on)
                    {
                        PanNormalized(-0.25, 0);
                    }
                    HandleRepeatingFunction(fun, on);
                    break;
                case ButtonFunction.PAN_UP:
                    if (on)
                    {
                        PanNormalized(0, 0.25);
                    }
                    HandleRepeatingFunction(fun, on);
                    break;
                case ButtonFunction.PAN_DOWN:
                    if (on)
                    {
                        PanNormalized(0, -0.25);
                    }
                    HandleRepeatingFunction(fun, on);
                    break;
                case ButtonFunction.BOOKMARK_PREV:
                    if (on)
                    {
                        PreviousBookmark();
                    }
                    break;
                case ButtonFunction.BOOKMARK_NEXT:
                    if (on)
                    {
                        NextBookmark();
                    }
                    break;
            }
        }

        private void OnCursorMove(Point pos)
        {
            if (!IsActive)
            {
                return;
            }
            // Coordinates are truncated to whole pixels.
            CursorMoved?.Invoke(this, new CursorUpdatedEventArgs(PanelGuid, (int)pos.X, (int)pos.Y));
        }

        /// <summary>
        /// Stylus events are marshalled to the control's dispatcher; Invoke blocks the calling
        /// thread until the cursor event has been raised.
        /// </summary>
        private void PenTablet_StylusMove(object source, StylusEventArgs ea)
        {
            Dispatcher.Invoke(() =>
            {
                OnCursorMove(ea.Position);
            });
        }

        /// <summary>
        /// A press adds the function and a release removes it; a one-shot timer is started only
        /// when none is pending, 500 ms before the first repeat. Holding ZOOM_IN zooms on the
        /// press, again after about 500 ms, then about every 200 ms.
        /// </summary>
        private void HandleRepeatingFunction(ButtonFunction fun, bool on)
        {
            lock (repeatingFunctions)
            {
                if (on)
                {
                    if (!repeating && !repeatingFunctions.ContainsKey(fun))
                    {
                        repeatingFunctions[fun] = true;
                    }
                }
                else
                {
                    if (repeatingFunctions.ContainsKey(fun))
                    {
                        repeatingFunctions.Remove(fun);
                    }
                }
                if (repeatingFunctions.Count > 0 && repTimer == null)
                {
                    repTimer = new Timer(new TimerCallback(Repetition), null, 500, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Copies the held functions under the lock and replays them outside it, so
        /// ProcessFunction's blocking Dispatcher.Invoke never runs while the lock is held.
        /// Afterwards it schedules the next one-shot run 200 ms later, or clears repTimer once
        /// nothing is held, which lets the next press start a new 500 ms chain.
        /// </summary>
        private void Repetition(object ctx)
        {
            ButtonFunction[] funcs;
            lock (repeatingFunctions)
            {
                funcs = repeatingFunctions.Keys.ToArray();
            }
            repeating = true;
            foreach (ButtonFunction fun in funcs)
            {
                ProcessFunction(fun, true);
            }
            repeating = false;
            lock (repeatingFunctions)
            {
                if (repeatingFunctions.Count > 0)
                {
                    repTimer = new Timer(new TimerCallback(Repetition), null, 200, Timeout.Infinite);
                }
                else
                {
                    repTimer = null;
                }
            }
        }

        #region IDisposable Support
        private bool disposed = false;
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Pages are cleared only on an explicit Dispose; any later call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                Pages.Clear();
            }

            disposed = true;
        }
        #endregion

        public void HideContent()
        {
            // Hides only the TextBox; pages, bookmarks and zoom are unchanged.
            TextControl.Visibility = Visibility.Hidden;
        }

        public void ShowContent()
        {
            TextControl.Visibility = Visibility.Visible;
        }

        public object[] DetachPages()
        {
            // The TextBox holds the current page's text until the page is deactivated.
            DeactivatePage(SelectedPage);
            _selectedPageIndex = -1;
            object[] ret = Pages.ToArray();
            Pages.Clear();
            // One blank page is left so the panel is never empty, and AddNewPage selects and
            // shows it. The caller owns the returned pages.
            AddNewPage(-1, "");
            return ret;
        }

        /// <summary>
        /// Appends the pages as given, each cast to TextPage; no PageAdded is raised and the
        /// selection is not changed, so with no selected page nothing is shown until an index is
        /// set.
        /// </summary>
        public void AttachPages(object[] pages)
        {
            foreach (object pg in pages)
            {
                Pages.Add((TextPage)pg);
            }
        }

        /// <summary>
        /// Each wheel event scrolls exactly one line whatever the size of Delta, and marking it
        /// handled stops the TextBox's own wheel scrolling.
        /// </summary>
        private void TextControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta < 0)
            {
                ScrollDown();
            }
            else
            {
                ScrollUp();
            }
            e.Handled = true;
        }
    }
}
