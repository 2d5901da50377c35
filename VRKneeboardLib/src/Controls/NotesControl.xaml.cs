/*
 * Implements a paged drawing surface. It holds a list of DrawingPage objects, and one page at a
 * time is bound to the InkCanvas along with its rendered background. Bookmark tabs each record a
 * page and a zoom transform. Page changes go through the SelectedPageIndex setter, which queues
 * dispatcher work to put the old page's strokes back and show the new page. Adding, deleting,
 * detaching and loading pages adjust the stored index and bookmark page numbers around that queue.
 * Button functions, ink gestures, tablet events and raw stylus points drive zoom, pan and page
 * moves, and each change is raised as an event tagged with PanelGuid. Save and Parse write and
 * read pages and bookmarks as JSON.
 */
using LibHands;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using Windows.Data.Json;
using Windows.Data.Pdf;
using Windows.Storage;

namespace VRKneeboardLib.Controls
{
	public partial class NotesControl : UserControl, IKneeboardControl, IDisposable
	{
		/// <summary>
		/// Menu width as a GridLength, built from the MenuSize constant of 100.
		/// </summary>
		public static readonly GridLength GridLengthMenuSize = new GridLength(MenuSize);

		private readonly static ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// When true, the three delete handlers ignore a click whose OriginalSource is a
		/// PointHitTestResult unless the canvas is in EraseByStroke mode.
		/// </summary>
		public static bool ProtectDeleteWithErase { get; set; } = false;

		/// <summary>
		/// Ordered pages. A page's index here is the page number used by SelectedPageIndex, the
		/// bookmarks and every page event.
		/// </summary>
		public List<DrawingPage> Pages { get; } = new List<DrawingPage>();

		/// <summary>
		/// Tags every event this control raises. Parse replaces it with the saved value.
		/// </summary>
		public Guid PanelGuid { get; private set; } = Guid.NewGuid();

		/// <summary>
		/// Latest requested index, written at once by the setter and read later by the queued
		/// action. When several requests queue up, the first action to run switches to the newest
		/// request and the rest find nothing to do.
		/// </summary>
		private volatile int _selectingPageIndex = -1;
		/// <summary>
		/// Index of the page whose strokes are on the canvas, or -1 for none. The setter's queued
		/// action commits it. DeletePage, AddNewPage and DetachPages also shift or clear it
		/// directly so that it keeps naming the same page.
		/// </summary>
		private volatile int _selectedPageIndex = -1;

		/// <summary>
		/// When false, stylus positions from the canvas and the tablet are not reported as
		/// CursorMoved.
		/// </summary>
		public bool IsActive { get; set; } = true;

		/// <summary>
		/// -1 means no tablet is routed to this control, and both AttachPenTablet and
		/// DetachPenTablet return early.
		/// </summary>
		public int KneeboardId { get; set; } = -1;

		/// <summary>
		/// Page, content and raw-point events carry the page index, which is the position in Pages
		/// at the time the event is raised.
		/// </summary>
		public event PageAddedHandler PageAdded;
		public event PageDeletedHandler PageDeleted;
		public event PageChangedHandler PageChanged;
		public event ViewChangedHandler ViewChanged;
		public event CursorMovedHandler CursorMoved;
		public event StrokesChangedHandler ContentChanged;
		public event RawPointsChangedHandler RawPointsChanged;

		/// <summary>
		/// The element that carries the strokes and the shared zoom transform.
		/// </summary>
		public System.Windows.FrameworkElement ContentElement { get { return DrawingCanvas; } }

		/// <summary>
		/// Logical page size in device-independent units. ImageWidth and ImageHeight scale it by
		/// the super-sampling ratio, e.g. 1128 by 1600 at a ratio of 2.
		/// </summary>
		public const double ContentWidth = 564;

		public const double ContentHeight = 800;

		public const double TabSize = 46;

		public const double MenuSize = 100;

		public static readonly DependencyProperty BookmarksStripPlacementProperty =
			DependencyProperty.Register("BookmarksStripPlacement", typeof(System.Windows.Controls.Dock), typeof(NotesControl),
				new FrameworkPropertyMetadata(System.Windows.Controls.Dock.Right));

		public static readonly DependencyProperty PageNumberVisibilityProperty =
			DependencyProperty.Register("PageNumberVisibility", typeof(System.Windows.Visibility), typeof(NotesControl),
				new FrameworkPropertyMetadata(Visibility.Visible));

		/// <summary>
		/// Grid row of the menu bar: 2 when BottomBar is true and 0 otherwise. The private setter
		/// leaves BottomBarPropertyChanged as its only writer.
		/// </summary>
		public static readonly DependencyProperty BarRowProperty =
			DependencyProperty.Register("BarRow", typeof(int), typeof(NotesControl),
				new FrameworkPropertyMetadata(2));

		public static readonly DependencyProperty BottomBarProperty =
			DependencyProperty.Register("BottomBar", typeof(bool), typeof(NotesControl),
				new FrameworkPropertyMetadata(true, BottomBarPropertyChanged));

		/// <summary>
		/// Preset sizes are read by the constructor only, so changing them affects controls created
		/// afterwards.
		/// </summary>
		public static Color Stroke1_Color { get; set; }
		public static int Stroke1_Size { get; set; }

		public static Color Stroke2_Color { get; set; }
		public static int Stroke2_Size { get; set; }

		public static Color Stroke3_Color { get; set; }
		public static int Stroke3_Size { get; set; }

		public static Color Stroke4_Color { get; set; }
		public static int Stroke4_Size { get; set; }

		/// <summary>
		/// Copied into the canvas once, at construction.
		/// </summary>
		public static bool FitToCurve { get; set; } = false;

		/// <summary>
		/// True from a bookmark selection until the page switch it causes has finished. While it is
		/// true, SetScale and SetTranslation leave the bookmark tab selected.
		/// </summary>
		private bool BookmarkSwitching { get; set; } = false;

		/// <summary>
		/// Upper case, because LoadDirectory compares each file extension after ToUpperInvariant.
		/// </summary>
		public static readonly List<string> ImageExtensions = new List<string>()
		{
			".JPG", ".JPE", ".JPEG", ".BMP", ".GIF", ".PNG"
		};

		/// <summary>
		/// The getter returns the committed index, which lags the setter until the queued action
		/// runs. Two NextPage calls in a row before the dispatcher runs therefore both start from
		/// the same index.
		/// </summary>
		public int SelectedPageIndex
		{
			get
			{
				return _selectedPageIndex;
			}
			set
			{
				_selectingPageIndex = value;
				// BeginInvoke makes the setter safe to call from any thread. The async lambda lets
				// ActivatePage await the background render without blocking the dispatcher.
				this.Dispatcher.BeginInvoke(new Action(async () =>
				{
					if (_selectingPageIndex != _selectedPageIndex)
					{
						// The range check skips deactivation when nothing is shown (-1) or when
						// the stored index is past the end of the list.
						if (_selectedPageIndex >= 0 && _selectedPageIndex < Pages.Count)
						{
							DeactivatePage(Pages[_selectedPageIndex]);
						}
						_selectedPageIndex = _selectingPageIndex;
						// The new index is used without a range check, so callers must keep it
						// inside Pages.
						await ActivatePage(Pages[_selectedPageIndex]);
						// A bookmark selection sets BookmarkSwitching first, so switching to its
						// page keeps that tab selected and then applies its scale, which
						// ActivatePage has reset. Any other page change clears the bookmark
						// selection.
						if (!BookmarkSwitching)
						{
							Bookmarks.SelectedIndex = -1;
						}
						else if (Bookmarks.SelectedItem is BookmarkTabItem bm)
						{
							SetScale(bm.Bookmark.Scale);
						}
						UpdatePageNumber();
						BookmarkSwitching = false;
					}
				}));
			}
		}

		/// <summary>
		/// Null while no page is committed. Like SelectedPageIndex, it reads the committed index
		/// rather than a pending request.
		/// </summary>
		public DrawingPage SelectedPage { get { if (SelectedPageIndex >= 0) return Pages[SelectedPageIndex]; else return null; } }

		public Dock BookmarksStripPlacement
		{
			get { return (Dock)GetValue(BookmarksStripPlacementProperty); }
			set { SetValue(BookmarksStripPlacementProperty, value); }
		}

		public Visibility PageNumberVisibility
		{
			get { return (Visibility)GetValue(PageNumberVisibilityProperty); }
			set { SetValue(PageNumberVisibilityProperty, value); }
		}

		public int BarRow
		{
			get { return (int)GetValue(BarRowProperty); }
			private set { SetValue(BarRowProperty, value); }
		}

		public bool BottomBar
		{
			get { return (bool)GetValue(BottomBarProperty); }
			set { SetValue(BottomBarProperty, value); }
		}

		private static void BottomBarPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is NotesControl nc)
			{
				// Keeps BarRow in step with BottomBar: true gives row 2 and false gives row 0.
				nc.BarRow = (bool)e.NewValue ? 2 : 0;
			}
		}

		/// <summary>
		/// When set, AddNewPage gives this background to each blank page it creates. Save writes it
		/// to FormBackground.png, and Parse reloads it from that file.
		/// </summary>
		public PageManager FormBackground { get; private set; } = null;

		/// <summary>
		/// Set by zooming and cleared by ZoomReset. Panning by button or raw stroke works only
		/// while it is true, and the Up and Down gestures turn pages only while it is false.
		/// </summary>
		public bool Zoomed { get; set; } = false;

		/// <summary>
		/// One group shared by both canvases, so the ink and the background zoom and pan together.
		/// </summary>
		private readonly TransformGroup Transform = new TransformGroup();

		/// <summary>
		/// The only view transform. Its CenterX and CenterY double as the pan position, which is
		/// why GetContentTranslateTransform returns null.
		/// </summary>
		private readonly ScaleTransform Scale = new ScaleTransform(1, 1);

		public bool GestureEnabled { get; set; } = KneeboardPanel.Pen_InvertDrawGesture;

		/// <summary>
		/// Upper limit for ZoomIn and for the zoom-to-shape gestures.
		/// </summary>
		public double MaxZoom { get; } = 16;

		public int ImageWidth { get { return (int)(ContentWidth * VRRefresher.SuperSamplingRatio); } }
		public int ImageHeight { get { return (int)(ContentHeight * VRRefresher.SuperSamplingRatio); } }

		/// <summary>
		/// Background brush of BackgroundCanvas. ActivatePage sets its ImageSource to the page
		/// render and DeactivatePage clears it.
		/// </summary>
		private ImageBrush _BackBrush = new ImageBrush();

		/// <summary>
		/// Ids of the touch contacts currently down. While any contact is down, ink editing is
		/// switched off.
		/// </summary>
		private readonly List<int> fingersTouching = new List<int>();

		/// <summary>
		/// Zoom and pan functions currently held, used as a set. Access is locked on the dictionary
		/// itself because the timer callback reads it from another thread.
		/// </summary>
		private readonly Dictionary<ButtonFunction, bool> repeatingFunctions = new Dictionary<ButtonFunction, bool>();

		/// <summary>
		/// One-shot timer. It is non-null while a repetition chain is running, so
		/// HandleRepeatingFunction starts at most one chain at a time.
		/// </summary>
		private Timer repTimer;

		// Set on the timer thread while Repetition replays the held functions, so the replay
		// does not add back a function that was released meanwhile.
		[ThreadStatic]
		private static bool repeating;

		public NotesControl()
		{
			Transform.Children.Add(Scale);

			InitializeComponent();
			// Both canvases get the same TransformGroup instance, so the single Scale moves both.
			DrawingCanvas.RenderTransform = Transform;
			BackgroundCanvas.RenderTransform = Transform;
			DrawingCanvas.FitToCurve = FitToCurve;

			// Gestures are wired up only when a recognizer exists. Without one, GestureOnly mode
			// raises no gestures.
			if (DrawingCanvas.IsGestureRecognizerAvailable)
			{
				DrawingCanvas.Gesture += DrawingCanvas_Gesture;

				DrawingCanvas.SetEnabledGestures(new ApplicationGesture[] {
					ApplicationGesture.ScratchOut,
					ApplicationGesture.Square,
					ApplicationGesture.Circle,
					ApplicationGesture.ChevronUp,
					ApplicationGesture.Up,
					ApplicationGesture.Down,
				});
			}
			
			// The presets take their colours in the XAML and their pen sizes here.
			int[] sizes = { Stroke1_Size, Stroke2_Size, Stroke3_Size, Stroke4_Size };
			for (int i = 0; i < sizes.Length; i++)
			{
				// lbDrawingAttributes must contain at least four DrawingAttributes items, one for
				// each preset size.
				var attributes = (DrawingAttributes)lbDrawingAttributes.Items[i];
				attributes.Width = attributes.Height = sizes[i];
			}
			lbDrawingAttributes.SelectedIndex = 0;

			// Once the control is laid out, the Loaded handler raises the first ViewChanged with
			// the real size.
			this.Loaded += NotesControl_Loaded;
			DrawingCanvas.EditingMode = GetDefaultInkMode();
			BackgroundCanvas.Background = _BackBrush;

			VrkDynamicRenderer.InitInjector();
		}

		readonly InkCanvasEditingMode defaultInkMode = InkCanvasEditingMode.Ink;

		/// <summary>
		/// Shows the committed index as a one-based number. Dispatcher.Invoke lets any thread call
		/// this. A call made right after the setter may still show the old number, and the setter's
		/// queued action calls this again after the switch.
		/// </summary>
		private void UpdatePageNumber()
		{
			Dispatcher.Invoke(() => { PageNumberBox.Text = (SelectedPageIndex + 1).ToString(); });
		}

		/// <summary>
		/// Panning works by moving the scale centre. Any view change not caused by a bookmark
		/// clears the bookmark selection, because the view no longer matches it.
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
		/// Copies the four values into the live Scale instead of replacing it, so the
		/// TransformGroup keeps its child and the bookmark's transform stays separate.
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
		/// Top-left corner of ActiveArea in this control's coordinates.
		/// </summary>
		public Point GetContentOffset()
		{
			return ActiveArea.TranslatePoint(new Point(0, 0), this);
		}

		private void NotesControl_Loaded(object sender, RoutedEventArgs e)
		{
			OnViewChanged(InkDocker.RenderSize, Scale);
		}

		/// <summary>
		/// The id is stored before AttachPenTablet because attaching does nothing while the id is
		/// -1.
		/// </summary>
		public void Activate(int kbid)
		{
			KneeboardId = kbid;
			AttachPenTablet();
			ResetTip();
			IsActive = true;
		}

		public void Deactivate()
		{
			DetachPenTablet();
			ResetTip();
			IsActive = false;
		}

		/// <summary>
		/// Returns the pen tip to its default mode, dropping any eraser or gesture toggle that was
		/// active. The inverted setting makes gesture mode the default.
		/// </summary>
		private void ResetTip()
		{
			if (KneeboardPanel.Pen_InvertDrawGesture)
			{
				DrawingCanvas.EditingMode = InkCanvasEditingMode.GestureOnly;
				GestureEnabled = true;
			}
			else
			{
				DrawingCanvas.EditingMode = defaultInkMode;
				GestureEnabled = false;
			}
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
		/// With cycle, the last page wraps to the first, e.g. from index 2 of 3 to 0. Without it,
		/// nothing happens on the last page.
		/// </summary>
		public void NextPage(bool cycle = false)
		{
			if (SelectedPageIndex < Pages.Count - 1)
			{
				SelectedPageIndex = SelectedPageIndex + 1;
			}
			else if (cycle)
			{
				SelectedPageIndex = 0;
			}
		}

		/// <summary>
		/// Does not wrap. Nothing happens on the first page.
		/// </summary>
		public void PreviousPage()
		{
			if (SelectedPageIndex > 0)
			{
				SelectedPageIndex = SelectedPageIndex - 1;
			}
		}

		/// <summary>
		/// Only the upper bound is checked, so a negative page reaches the setter unchanged.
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

		/// <summary>
		/// Reports the visible size, the scale factors and the scale centre (the pan position) as
		/// floats.
		/// </summary>
		public void OnViewChanged(Size size, ScaleTransform scale)
		{
			ViewChanged?.Invoke(this, new ViewChangedEventArgs(PanelGuid, (float)size.Width, (float)size.Height, (float)scale.ScaleX, (float)scale.ScaleY, (float)scale.CenterX, (float)scale.CenterY));
		}

		/// <summary>
		/// Wraps around. With three tabs, index -1 (no selection) goes to 0 and index 2 goes back
		/// to 0.
		/// </summary>
		public void NextBookmark()
		{
			if (Bookmarks.Items.Count > 0)
			{
				if (Bookmarks.SelectedIndex < Bookmarks.Items.Count - 1)
				{
					Bookmarks.SelectedIndex++;
				}
				else
				{
					Bookmarks.SelectedIndex = 0;
				}
			}
		}

		/// <summary>
		/// Wraps around. From index 0 or from no selection (-1) it goes to the last tab.
		/// </summary>
		public void PreviousBookmark()
		{
			if (Bookmarks.Items.Count > 0)
			{
				if (Bookmarks.SelectedIndex > 0)
				{
					Bookmarks.SelectedIndex--;
				}
				else
				{
					Bookmarks.SelectedIndex = Bookmarks.Items.Count - 1;
				}
			}
		}

		/// <summary>
		/// The menu item's DataContext is the tab's header TextBlock, and the title is edited in
		/// place on it.
		/// </summary>
		private void BookmarkRename_Click(object sender, RoutedEventArgs e)
		{
			if (sender is MenuItem)
			{
				var la = (sender as MenuItem).DataContext as TextBlock;
				var input = new InputDialog("Please enter new bookmark title:", la.Text);
				input.Owner = Application.Current.MainWindow;
				if (input.ShowDialog() == true)
				{
					la.Text = input.Answer;
				}
			}
		}

		/// <summary>
		/// The loop starts at 1 because the first tab cannot move up. The tab is found by reference
		/// equality of its header.
		/// </summary>
		private void BookmarkMoveUp_Click(object sender, RoutedEventArgs e)
		{
			if (sender is MenuItem)
			{
				var la = (sender as MenuItem).DataContext as TextBlock;
				for (int i = 1; i < Bookmarks.Items.Count; i++)
				{
					var item = Bookmarks.Items[i] as BookmarkTabItem;
					if (item.Header == la)
					{
						Bookmarks.Items.RemoveAt(i);
						Bookmarks.Items.Insert(i - 1, item);
						return;
					}
				}
			}
		}

		/// <summary>
		/// The loop stops before the last tab, which cannot move down.
		/// </summary>
		private void BookmarkMoveDown_Click(object sender, RoutedEventArgs e)
		{
			if (sender is MenuItem)
			{
				var la = (sender as MenuItem).DataContext as TextBlock;
				for (int i = 0; i < Bookmarks.Items.Count - 1; i++)
				{
					var item = Bookmarks.Items[i] as BookmarkTabItem;
					if (item.Header == la)
					{
						Bookmarks.Items.RemoveAt(i);
						Bookmarks.Items.Insert(i + 1, item);
						return;
					}
				}
			}
		}

		private void Bookmark_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			if (e.AddedItems.Count == 0)
			{
				return;
			}
			// Only the first newly selected item is acted on. Deselection, with no added items,
			// returns early above.
			var newVal = e.AddedItems[0];

			if ((newVal as BookmarkTabItem) == null)
			{ return; }
			var bm = newVal as BookmarkTabItem;
			BookmarkSwitching = true;
			SelectedPageIndex = bm.Bookmark.Page;
			// On the current page no switch is pending, so the scale is applied here.
			if (bm.Bookmark.Page == SelectedPageIndex)
			{
				SetScale(bm.Bookmark.Scale);
				BookmarkSwitching = false;
			}
		}

		/// <summary>
		/// Keeps the page number box 5 units above the bottom edge and 10 units left of the right
		/// edge as the canvas resizes.
		/// </summary>
		private void DrawingCanvas_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
		{
			InkCanvas.SetTop(PageNumberBox, e.NewSize.Height - PageNumberBox.ActualHeight - 5);
			InkCanvas.SetLeft(PageNumberBox, e.NewSize.Width - PageNumberBox.ActualWidth - 10);
		}

		/// <summary>
		/// Example with pages 0 to 2, showing 2: deleting 2 selects 1, and deleting 1 only
		/// decrements the stored index to 1, so page 2 stays shown with no reactivation. Bookmarks
		/// on the deleted page are removed, and bookmarks on later pages shift down by one.
		/// </summary>
		public void DeletePage(int page)
		{
			if (page == SelectedPageIndex)
			{
				// The queued setter runs after the RemoveAt below, when the stored index no longer
				// names the shown page. So the shown page is deactivated here, and the stored
				// index -1 leaves the setter only the activation of the page that replaces it.
				DeactivatePage(Pages[page]);
				_selectedPageIndex = -1;
				if (page == 0)
				{
					if (Pages.Count == 1)
					{
						AddNewPage();
					}
					// After the removal, index 0 refers to the former page 1, or to the blank page
					// added when this was the only page.
					SelectedPageIndex = 0;
				}
				else if (page == Pages.Count - 1)
				{
					// Count is read before the removal, so Count - 2 is the new last index, e.g. 1
					// for a list shrinking from 3 to 2.
					SelectedPageIndex = Pages.Count - 2;
				}
				else
				{
					// The previous page keeps its index after the removal.
					SelectedPageIndex = page - 1;
				}
			}
			else if(page < SelectedPageIndex)
			{
				// The shown page moves down one place and stays on the canvas, so no reactivation
				// is needed.
				_selectedPageIndex--;
			}
			Pages.RemoveAt(page);
			// Matching tabs are collected first and removed afterwards, because removing from
			// Items while iterating over it would change the collection under the foreach.
			var bms = new List<BookmarkTabItem>();
			foreach (var item in Bookmarks.Items)
			{
				if (item is BookmarkTabItem bm)
				{
					if (bm.Bookmark.Page == page)
					{
						bms.Add(bm);
					}
					else if (bm.Bookmark.Page > page)
					{
						bm.Bookmark.Page--;
					}
				}
			}
			foreach (var bm in bms)
			{
				Bookmarks.Items.Remove(bm);
			}
			UpdatePageNumber();
			// Raised with the index the page had before removal.
			PageDeleted?.Invoke(this, new PageDeletedEventArgs(PanelGuid, page));
		}

		private void DeleteStrokes(int page)
		{
			Pages[page].Strokes.Clear();
		}

		private void AddBookmark_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// Name from the tab count plus one, e.g. "#3" when two tabs exist.
			var name = string.Format("#{0}", Bookmarks.Items.Count + 1);
			if (SelectedPage == null)
				return;
			var bookmark = new NotesBookmark(SelectedPageIndex, Scale);
			Bookmarks.Items.Add(new BookmarkTabItem(name, bookmark));
			// Selecting the new tab runs Bookmark_SelectionChanged, which applies the stored scale
			// on the current page.
			Bookmarks.SelectedIndex = Bookmarks.Items.Count - 1;
		}

		private void DeleteBookmark_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// Passes when protection is off, when the click did not come from a pen hit test, or
			// when the canvas is erasing by stroke.
			if (!ProtectDeleteWithErase || !(e.OriginalSource is System.Windows.Media.PointHitTestResult) || this.DrawingCanvas.EditingMode == InkCanvasEditingMode.EraseByStroke)
			{
				if (Bookmarks.SelectedIndex >= 0)
				{
					Bookmarks.Items.RemoveAt(Bookmarks.SelectedIndex);
					Bookmarks.SelectedIndex = -1;
				}
			}
		}

		private void AddPage_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// Appends a page and then requests the new last index.
			AddNewPage();
			SelectedPageIndex = Pages.Count - 1;
		}

		private void DrawingCanvas_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			// Scrolling down (negative delta) moves forward and scrolling up moves back. The event
			// is marked handled so the wheel does not scroll anything else.
			if (e.Delta < 0)
			{
				NextPage();
			}
			else
			{
				PreviousPage();
			}
			e.Handled = true;
		}

		private void DeletePage_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			if (!ProtectDeleteWithErase || !(e.OriginalSource is System.Windows.Media.PointHitTestResult) || this.DrawingCanvas.EditingMode == InkCanvasEditingMode.EraseByStroke)
			{
				DeletePage(SelectedPageIndex);
			}
		}

		private void DeleteStrokes_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			if (!ProtectDeleteWithErase || !(e.OriginalSource is System.Windows.Media.PointHitTestResult) || this.DrawingCanvas.EditingMode == InkCanvasEditingMode.EraseByStroke)
			{
				DeleteStrokes(SelectedPageIndex);
			}
		}

		public void AddNewPage(int page, PageManager pagedesc)
		{
			AddNewPage(page, new DrawingPage(this, pagedesc));
		}

		/// <summary>
		/// A negative pos appends. Otherwise the page is inserted at pos, which must not exceed the
		/// page count.
		/// </summary>
		public void AddNewPage(int pos = -1, DrawingPage page = null)
		{
			// Without a page argument, a blank page is created using FormBackground, which may be
			// null.
			var pageObj = page ?? new DrawingPage(this, FormBackground);
			if (pos < 0)
			{
				Pages.Add(pageObj);
				pos = Pages.Count - 1;
			}
			else
			{
				Pages.Insert(pos, pageObj);
				// The shown page and the bookmarks at or after pos move up one place.
				if (pos <= _selectedPageIndex)
				{
					_selectedPageIndex++;
				}
				foreach (var item in Bookmarks.Items)
				{
					if (item is BookmarkTabItem bm && bm.Bookmark.Page >= pos)
					{
						bm.Bookmark.Page++;
					}
				}
			}
			PageAdded?.Invoke(this, new PageAddedEventArgs(PanelGuid, pos));
			// The first page added to an empty control gets selected. The committed index is
			// checked, so several adds before the dispatcher runs each queue a select of 0, and
			// the later ones find nothing to do.
			if(SelectedPageIndex < 0)
			{
				SelectedPageIndex = 0;
			}
			UpdatePageNumber();
		}

		private void LbDrawingAttributes_Selected(object sender, System.Windows.RoutedEventArgs e)
		{
			this.DrawingCanvas.DefaultDrawingAttributes = (DrawingAttributes)this.lbDrawingAttributes.SelectedItem;
		}

		private void ClearPageStrokes_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// The shown page shares its StrokeCollection with the canvas, so this clears the
			// canvas too, and ContentChanged follows through StrokesChanged.
			if (SelectedPageIndex >= 0)
			{
				SelectedPage.Strokes.Clear();
			}
		}

		/// <summary>
		/// Clears every page. Pages that are not shown raise no ContentChanged, because only the
		/// canvas collection has the handler.
		/// </summary>
		private void ClearTabStrokes_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			foreach (var page in Pages)
			{
				page.Strokes.Clear();
			}
		}

		private void TogglePageNumbers_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			if (PageNumberVisibility == Visibility.Visible)
			{
				PageNumberVisibility = Visibility.Hidden;
			}
			else
			{
				PageNumberVisibility = Visibility.Visible;
			}
		}
		
		private void NextPage_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			NextPage();
		}

		private void PreviousPage_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			PreviousPage();
		}

		/// <summary>
		/// Routes this kneeboard's tablet moves and leave events to cursor reporting. Nothing
		/// happens while KneeboardId is -1.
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
			VrkTabletRouter.GetEventHelper(KneeboardId).StylusLeave += PenTablet_StylusLeave;
		}

		public void DetachPenTablet()
		{
			if (KneeboardId == -1)
			{
				return;
			}
			VrkTabletRouter.GetEventHelper(KneeboardId).StylusMove -= PenTablet_StylusMove;
			VrkTabletRouter.GetEventHelper(KneeboardId).StylusInAirMove -= PenTablet_StylusMove;
			VrkTabletRouter.GetEventHelper(KneeboardId).StylusLeave -= PenTablet_StylusLeave;
		}

		/// <summary>
		/// The pen tip mode used when no eraser or gesture toggle is active.
		/// </summary>
		private InkCanvasEditingMode GetDefaultInkMode()
		{
			return KneeboardPanel.Pen_InvertDrawGesture ? InkCanvasEditingMode.GestureOnly : defaultInkMode;
		}

		/// <summary>
		/// The canvas takes the page's own StrokeCollection, so drawing goes straight into the
		/// page. If the background render returns null, the method stops early: no StrokesChanged
		/// handler is attached, no tablet is attached, no zoom reset happens and no PageChanged is
		/// raised.
		/// </summary>
		private async Task ActivatePage(DrawingPage page)
		{
			DrawingCanvas.Strokes = page.Strokes;

			if (page.HasBackground)
			{
				var brush = await page.GetBackground(ImageWidth, ImageHeight);
				if (brush == null)
				{ return; }
				_BackBrush.ImageSource = brush;
			}

			// The handler is attached to the page's collection, the same one DeactivatePage
			// detaches it from.
			DrawingCanvas.Strokes.StrokesChanged += Strokes_StrokesChanged;

			AttachPenTablet();
			this.InvalidateVisual();
			// Each newly shown page starts unzoomed, without a ViewChanged event. The setter then
			// reapplies a bookmark's scale if a bookmark caused the switch.
			ZoomReset(false);
			// Reports the page's position found by IndexOf rather than the stored index.
			OnPageChanged(Pages.IndexOf(page));
		}

		/// <summary>
		/// The handler comes off before the swap, and the page gets the canvas collection back. The
		/// canvas then holds an empty collection until the next page is activated.
		/// </summary>
		private void DeactivatePage(DrawingPage page)
		{
			if (page == null)
			{
				return;
			}
			DrawingCanvas.Strokes.StrokesChanged -= Strokes_StrokesChanged;
			page.Strokes = DrawingCanvas.Strokes;
			DrawingCanvas.Strokes = new StrokeCollection();

			_BackBrush.ImageSource = null;

			// preserve image size, clear does this
			DrawingCanvas.Width = ActiveArea.ActualWidth;
			DrawingCanvas.Height = ActiveArea.ActualHeight;
			DetachPenTablet();
			this.UpdateLayout();
		}

		/// <summary>
		/// Positions are truncated to whole units before being reported.
		/// </summary>
		private void OnCursorMove(Point pos)
		{
			if (!IsActive)
			{ return; }
			CursorMoved?.Invoke(this, new CursorUpdatedEventArgs(PanelGuid, (int)pos.X, (int)pos.Y));
		}

		private void PenTablet_StylusMove(object source, StylusEventArgs ea)
		{
			// Dispatcher.Invoke moves the tablet event onto the control's thread, where IsActive
			// and the event are read.
			this.Dispatcher.Invoke(() => { OnCursorMove(ea.Position); });
		}

		private void Ink_StylusMove(object sender, System.Windows.Input.StylusEventArgs e)
		{
			OnCursorMove(e.GetPosition(this));
		}

		private void PenTablet_StylusLeave(object source, StylusEventArgs ea)
		{
			// A position of (-1, -1) tells listeners the cursor has left.
			CursorMoved?.Invoke(this, new CursorUpdatedEventArgs(PanelGuid, -1, -1));
		}

		private void Ink_StylusLeave(object sender, System.Windows.Input.StylusEventArgs e)
		{
			CursorMoved?.Invoke(this, new CursorUpdatedEventArgs(PanelGuid, -1, -1));
		}

		/// <summary>
		/// Hooks each added stroke's point and attribute changes, so edits to existing strokes also
		/// raise ContentChanged. Removed strokes are unhooked.
		/// </summary>
		private void Strokes_StrokesChanged(object sender, StrokeCollectionChangedEventArgs e)
		{
			foreach (var item in e.Added)
			{
				item.StylusPointsChanged += Stroke_StylusPointsChanged;
				item.DrawingAttributesChanged += Stroke_DrawingAttributesChanged;
			}
			foreach (var item in e.Removed)
			{
				item.StylusPointsChanged -= Stroke_StylusPointsChanged;
				item.DrawingAttributesChanged -= Stroke_DrawingAttributesChanged;
			}
			OnStrokesChanged();
		}

		private void Stroke_DrawingAttributesChanged(object sender, PropertyDataChangedEventArgs e)
		{
			OnStrokesChanged();
		}

		private void Stroke_StylusPointsChanged(object sender, EventArgs e)
		{
			OnStrokesChanged();
		}

		/// <summary>
		/// Raw points are always forwarded. When the view is zoomed and gestures are on, one pen
		/// stroke also pans: a start at (100, 50) and an end at (140, 30) move the centre by (+40,
		/// -20).
		/// </summary>
		private void Ink_RawInputChanged(object sender, RawInputEventArgs ea)
		{
			RawPointsChanged?.Invoke(this, new RawPointsEventArgs(PanelGuid, SelectedPageIndex, ea.Mode, ea.Points));
			if (Zoomed && GestureEnabled)
			{
				switch (ea.Mode)
				{
					case RawStrokeMode.FIRST:
						rawStart = new Point(ea.Points.First().X, ea.Points.First().Y);
						break;
					case RawStrokeMode.LAST:
						if (rawStart != null)
						{
							var diffX = ea.Points.Last().X - rawStart.Value.X;
							var diffY = ea.Points.Last().Y - rawStart.Value.Y;
							Scale.CenterX += diffX;
							Scale.CenterY += diffY;
							rawStart = null;

							OnViewChanged(InkDocker.RenderSize, Scale);
						}
						break;
				}
			}
		}

		/// <summary>
		/// Start point of the raw stroke being used for panning, or null when none is in progress.
		/// </summary>
		private Point? rawStart = null;

		private void OnStrokesChanged()
		{
			ContentChanged?.Invoke(this, new ContentChangedEventArgs(PanelGuid, SelectedPageIndex));
		}

		/// <summary>
		/// Loading runs as a queued dispatcher action, and the returned task does not wait for it.
		/// The page list is replaced only when the PDF has at least one page. Errors are logged and
		/// not rethrown.
		/// </summary>
		public async Task LoadPdf(string path)
		{
			this.Dispatcher.BeginInvoke(new Action(async () =>
			{
				try
				{
					var file = await StorageFile.GetFileFromPathAsync(path);

					var pdfDoc = await PdfDocument.LoadFromFileAsync(file);

					if (pdfDoc.PageCount > 0)
					{
						Pages.Clear();

						for (uint i = 0; i < pdfDoc.PageCount; i++)
						{
							// One PageManager per page number, all sharing the same loaded
							// PdfDocument.
							AddNewPage(-1, new PageManager(path, pdfDoc, i));
						}

						SelectedPageIndex = 0;
					}
				}
				catch (Exception ex)
				{
					Logger.Error(ex);
				}
			}));
		}

		/// <summary>
		/// Files are handled in enumeration order. A failure on one file is logged and the loop
		/// moves on to the next. No selection is made here, because AddNewPage selects page 0 when
		/// nothing is selected.
		/// </summary>
		public async Task LoadDirectory(string path)
		{
			foreach (var file in Directory.EnumerateFiles(path))
			{
				var lowPath = file.ToLower();
				if (lowPath.EndsWith(".pdf"))
				{
					try
					{
						var pdfFile = await StorageFile.GetFileFromPathAsync(file);

						var pdfDoc = await PdfDocument.LoadFromFileAsync(pdfFile);

						if (pdfDoc.PageCount > 0)
						{
							Pages.Clear();

							for (uint i = 0; i < pdfDoc.PageCount; i++)
							{
								AddNewPage(-1, new PageManager(file, pdfDoc, i));
							}
						}
					}
					catch (Exception ex)
					{
						Logger.Error(ex);
					}
				}
				else
				{
					try
					{
						// Extensions are matched case-insensitively against the upper-case list.
						var extension = Path.GetExtension(file).ToUpperInvariant();
						if (ImageExtensions.Contains(extension))
						{
							{
								AddNewPage(-1, new PageManager(file));
							}
						}
						else
						{
							Logger.Warn("Unable to load \"" + Path.GetFileName(file) + "\", unknown file extension");
						}
					}
					catch (Exception ex)
					{
						Logger.Error(ex);
					}
				}
			}
		}

		/// <summary>
		/// Sets a template background, taken from the first page of a PDF or from an image file,
		/// then adds one blank page that uses it.
		/// </summary>
		public async Task LoadForm(string path)
		{
			if(path.Trim().ToLower().EndsWith(".pdf"))
			{
				var pdfFile = await StorageFile.GetFileFromPathAsync(path);
				var pdfDoc = await PdfDocument.LoadFromFileAsync(pdfFile);
				Pages.Clear();
				if(pdfDoc.PageCount > 0)
				{
					FormBackground = new PageManager(path, pdfDoc, 0);
				}
			} else
			{
				FormBackground = new PageManager(path);
			}

			// The parameterless AddNewPage picks up the FormBackground just set.
			AddNewPage();
		}

		/// <summary>
		/// Writes PageNumbers, Pages and Bookmarks keys into config. A form background is saved as
		/// FormBackground.png in dir, and nobg tells each page whether one exists.
		/// </summary>
		public void Save(JsonObject config, string dir, bool strokes)
		{
			var pages = new JsonArray();
			var nobg = true;
			config["PageNumbers"] = JsonValue.CreateBooleanValue(this.PageNumberVisibility == Visibility.Visible);
			if (FormBackground != null)
			{
				FormBackground.SaveImage(Path.Combine(dir, "FormBackground.png"), ImageWidth, ImageHeight);
				nobg = false;
			}

			// One dictionary is shared across all the page saves in this call.
			var loadedDocuments = new Dictionary<string, int>();

			for (int i = 0; i < Pages.Count; i++)
			{
				var page = Pages[i];
				var p = new JsonObject();
				page.Save(p, dir, i, strokes, nobg, loadedDocuments);
				pages.Add(p);
			}

			config.Add("Pages", pages);

			var bookmarks = new JsonArray();
			for (int i = 0; i < Bookmarks.Items.Count; i++)
			{
				var b = (Bookmarks.Items[i] as BookmarkTabItem);
				var bookmark = new JsonObject();
				bookmark.Add("Name", JsonValue.CreateStringValue(b.Title));
				b.Bookmark.Save(bookmark, dir);
				bookmarks.Add(bookmark);
			}
			config.Add("Bookmarks", bookmarks);
		}

		/// <summary>
		/// Rebuilds a control from Save's output. The presence of FormBackground.png chooses the
		/// DrawingPage.Parse overload: the awaited one, which shares a dictionary of loaded PDF
		/// documents across pages, or the one that puts the form background on every page.
		/// </summary>
		public static async Task<NotesControl> Parse(JsonObject config, string filesdir, Guid guid, int kbid)
		{
			var res = new NotesControl() { PanelGuid = guid, KneeboardId = kbid };
			res.Pages.Clear();

			if (config.ContainsKey("PageNumbers"))
			{
				res.PageNumberVisibility = config["PageNumbers"].GetBoolean() ? Visibility.Visible : Visibility.Hidden;
			}
			var bg = Path.Combine(filesdir, "FormBackground.png");
			if (File.Exists(bg))
			{
				res.FormBackground = new PageManager(bg);
			};

			var loadedDocuments = new Dictionary<int, PdfDocument>();

			var jpages = config["Pages"].GetArray();
			for (int i = 0; i < jpages.Count; i++)
			{
				var jpage = jpages[i].GetObject();
				DrawingPage page;
				if (res.FormBackground == null)
				{
					page = await DrawingPage.Parse(res, jpage, filesdir, i, loadedDocuments);
				}
				else
				{
					page = DrawingPage.Parse(res, jpage, filesdir, i, res.FormBackground);
				}
				res.Pages.Add(page);
			}

			var bookmarks = config["Bookmarks"].GetArray();
			for (int i = 0; i < bookmarks.Count; i++)
			{
				var b = bookmarks[i].GetObject();
				var name = b["Name"].GetString();
				var bookmark = NotesBookmark.Parse(b);
				res.Bookmarks.Items.Add(new BookmarkTabItem(name, bookmark));
			}

			// Selection is queued on the application dispatcher, so the first page is shown after
			// Parse has returned and the action runs.
			System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => {
				if (res.Pages.Count > 0)
				{
					res.SelectedPageIndex = 0;
				}
			}));

			return res;
		}

		/// <summary>
		/// content must be a byte array holding serialized ink, which replaces the page's strokes.
		/// A page index past the end is ignored. ContentChanged is raised for the page whether or
		/// not it is shown.
		/// </summary>
		public void SetContents(int page, object content)
		{
			byte[] stk = content as byte[];
			if (page >= Pages.Count)
			{
				return;
			}
			var obj = Pages[page];

			using (MemoryStream stream = new MemoryStream(stk))
			{
				obj.Strokes = new StrokeCollection(stream);
				if (page == this.SelectedPageIndex)
				{
					// The StrokesChanged handler moves with the collection, so later drawing on
					// this page is still reported.
					this.DrawingCanvas.Strokes.StrokesChanged -= Strokes_StrokesChanged;
					this.DrawingCanvas.Strokes = obj.Strokes;
					this.DrawingCanvas.Strokes.StrokesChanged += Strokes_StrokesChanged;
				}
			}

			ContentChanged?.Invoke(this, new ContentChangedEventArgs(PanelGuid, page));
		}

		/// <summary>
		/// The index is only range-checked. The points are drawn on the canvas whatever page is
		/// shown.
		/// </summary>
		public void SetRawPoints(int page, StylusPoint[] points, RawStrokeMode mode)
		{
			if (page >= Pages.Count)
			{
				return;
			}
			this.UpdateRawPoints(points, mode);
		}

		/// <summary>
		/// Scale 1 with centre (0, 0) is the unzoomed view. Pass false to skip the ViewChanged
		/// event.
		/// </summary>
		private void ZoomReset(bool notify = true)
		{
			Dispatcher.Invoke(() =>
			{
				SetScale(1, 1);
				SetTranslation(0, 0);
				Zoomed = false;
				if (notify)
				{ OnViewChanged(InkDocker.RenderSize, Scale); }
			});
		}

		/// <summary>
		/// Steps up by 0.5 and caps at MaxZoom, e.g. 1 becomes 1.5 and 15.8 becomes 16.
		/// </summary>
		private void ZoomIn()
		{
			Dispatcher.Invoke(() =>
			{
				double newScaleX = Scale.ScaleX + .5f;
				if (newScaleX > MaxZoom)
				{ newScaleX = MaxZoom; };
				double newScaleY = Scale.ScaleX + .5f;
				if (newScaleY > MaxZoom)
				{ newScaleY = MaxZoom; };
				SetScale(newScaleX, newScaleY);
				Zoomed = true;
				OnViewChanged(InkDocker.RenderSize, Scale);
			});
		}

		/// <summary>
		/// Steps down by 0.5, resetting once the result drops below 1. So 1.5 becomes 1.0 and stays
		/// Zoomed, and the next step from 1.0 resets.
		/// </summary>
		private void ZoomOut()
		{
			Dispatcher.Invoke(() =>
			{
				double newScaleX = Scale.ScaleX - .5f;
				double newScaleY = Scale.ScaleX - .5f;
				if (newScaleX < 1 || newScaleY < 1)
				{
					ZoomReset();
				}
				else
				{
					SetScale(newScaleX, newScaleY);
					Zoomed = true;
					OnViewChanged(InkDocker.RenderSize, Scale);
				}
			});
		}

		/// <summary>
		/// x and y are fractions of the visible size, divided by the zoom. At width 564 and scale
		/// 2, x = 0.25 moves the centre 70.5 units left. The step in content units shrinks as zoom
		/// grows.
		/// </summary>
		private void PanNormalized(double x, double y)
		{
			Dispatcher.Invoke(() =>
			{
				if (Zoomed)
				{
					var newX = Scale.CenterX - x * InkDocker.RenderSize.Width / Scale.ScaleX;
					var newY = Scale.CenterY - y * InkDocker.RenderSize.Height / Scale.ScaleY;
					SetTranslation(newX, newY);
					OnViewChanged(InkDocker.RenderSize, Scale);
				}
			});
		}

		/// <summary>
		/// Serializes UpdateRawPoints, which may be called from several threads.
		/// </summary>
		readonly object rawStrokeLockingObj = new object();

		/// <summary>
		/// on is true on press and false on release. Single-shot functions act on press only. Zoom
		/// and pan also pass every press and release to HandleRepeatingFunction so that holding the
		/// button repeats the action.
		/// </summary>
		public void ProcessFunction(ButtonFunction fun, bool on)
		{
			switch (fun)
			{
				case ButtonFunction.STROKE_ERASER:
					DrawingCanvas.EditingMode = (on ? InkCanvasEditingMode.EraseByStroke : GetDefaultInkMode());
					break;
				case ButtonFunction.GESTURE:
					// Toggle
					on ^= KneeboardPanel.Pen_InvertDrawGesture;
					DrawingCanvas.EditingMode = on ? InkCanvasEditingMode.GestureOnly : defaultInkMode;
					GestureEnabled = on;
					break;
				case ButtonFunction.PAGE_UP:
					if (on) { PreviousPage(); }
					break;

				case ButtonFunction.PAGE_DOWN:
					if (on) { NextPage(); }
					break;

				case ButtonFunction.PAGE_DOWN_CYCLE:
					if (on) { NextPage(true); }
					break;
				
				case ButtonFunction.ZOOM_RESET:
					if (on) { ZoomReset(); }
					break;

				case ButtonFunction.ZOOM_IN:
					if (on) { ZoomIn(); }

					HandleRepeatingFunction(fun, on);
					break;

				case ButtonFunction.ZOOM_OUT:
					if (on) { ZoomOut(); }
					HandleRepeatingFunction(fun, on);
					break;

				case ButtonFunction.PAN_LEFT:
					if (on) { PanNormalized(0.25, 0); }
					HandleRepeatingFunction(fun, on);
					break;

				case ButtonFunction.PAN_RIGHT:
					if (on) { PanNormalized(-0.25, 0); }
					HandleRepeatingFunction(fun, on);
					break;

				case ButtonFunction.PAN_UP:
					if (on) { PanNormalized(0, 0.25); }
					HandleRepeatingFunction(fun, on);
					break;

				case ButtonFunction.PAN_DOWN:
					if (on) { PanNormalized(0, -0.25); }
					HandleRepeatingFunction(fun, on);
					break;

				case ButtonFunction.BOOKMARK_PREV:
					if (on) { PreviousBookmark(); }
					break;

				case ButtonFunction.BOOKMARK_NEXT:
					if (on) { NextBookmark(); }
					break;
			}
		}
		
		/// <summary>
		/// A press adds the function unless this thread is the timer's replay, and a release
		/// removes it. The first held function starts a one-shot timer with a 500 ms delay.
		/// </summary>
		private void HandleRepeatingFunction(ButtonFunction fun, bool on)
		{
			lock (repeatingFunctions)
			{
				if (on)
				{
					if (!repeating && !repeatingFunctions.ContainsKey(fun))
					{ repeatingFunctions[fun] = true; }
				}
				else
				{
					if (repeatingFunctions.ContainsKey(fun))
					{ repeatingFunctions.Remove(fun); }
				}
				if (repeatingFunctions.Count > 0)
				{
					if(repTimer == null)
					{
						repTimer = new Timer(Repetition, null, 500, 0);
					}
				}
			}
		}

		/// <summary>
		/// Takes a snapshot of the held functions under the lock and replays them outside it,
		/// because the zoom and pan calls block on Dispatcher.Invoke. While any function is still
		/// held, it reschedules itself after 200 ms; otherwise it clears repTimer so the next press
		/// can start a new chain.
		/// </summary>
		private void Repetition(object ctx)
		{
			ButtonFunction[] funs;
			lock(repeatingFunctions)
			{
				funs = repeatingFunctions.Keys.ToArray();
			}

			repeating = true;
			foreach(var i in funs)
			{
				ProcessFunction(i, true);
			}
			repeating = false;

			lock(repeatingFunctions)
			{
				if (repeatingFunctions.Count > 0)
				{
					repTimer = new Timer(Repetition, null, 200, 0);
				}
				else
				{
					repTimer = null;
				}
			}
		}

		/// <summary>
		/// Results are checked in order, and the first one acted on stops the loop. In
		/// RecognitionConfidence, Strong comes before Intermediate, so "&lt;= Intermediate" accepts
		/// Strong and Intermediate, and "&lt;= Strong" accepts Strong only.
		/// </summary>
		private void DrawingCanvas_Gesture(object sender, InkCanvasGestureEventArgs e)
		{
			var recognitionResults = e.GetGestureRecognitionResults();
			var handled = false;
			foreach (var result in recognitionResults)
			{
				if (result.ApplicationGesture != ApplicationGesture.NoGesture)
				{
					Logger.Debug("GESTURE: " + result.ApplicationGesture.ToString() + " " + result.RecognitionConfidence.ToString());
				}

				switch (result.ApplicationGesture)
				{
					case ApplicationGesture.Square:
					case ApplicationGesture.Circle:
						if (result.RecognitionConfidence <= RecognitionConfidence.Intermediate)
						{
							var bounds = e.Strokes.GetBounds();
							var centerX = (bounds.Left + bounds.Right) / 2;
							var centerY = (bounds.Top + bounds.Bottom) / 2;
							// Zoom to fit the drawn shape, taking the smaller factor. Example:
							// canvas 564 by 800, bounds 141 by 100, scale 1 gives 4 and 8, so 4 is
							// used, centred on the shape.
							var scaleX = DrawingCanvas.ActualWidth / bounds.Width * Scale.ScaleX;
							var scaleY = DrawingCanvas.ActualHeight / bounds.Height * Scale.ScaleY;
							var useScale = scaleX > scaleY ? scaleY : scaleX;
							if (useScale > MaxZoom)
							{ useScale = MaxZoom; }
							SetScale(new ScaleTransform(useScale, useScale, centerX, centerY));
							Zoomed = true;
							handled = true;
							OnViewChanged(InkDocker.RenderSize, Scale);
						}
						break;

					case ApplicationGesture.ChevronUp:
						if (result.RecognitionConfidence <= RecognitionConfidence.Strong)
						{
							handled = true;
							ZoomReset();
						}
						break;

					case ApplicationGesture.Down:
						if (!Zoomed && result.RecognitionConfidence <= RecognitionConfidence.Strong)
						{
							handled = true;
							PreviousPage();
						}
						break;

					case ApplicationGesture.Up:
						if (!Zoomed && result.RecognitionConfidence <= RecognitionConfidence.Strong)
						{
							handled = true;
							NextPage();
						}
						break;

					case ApplicationGesture.ScratchOut:
						if (result.RecognitionConfidence <= RecognitionConfidence.Intermediate)
						{
							// Removes the strokes that lie at least 10 percent inside the
							// scratch-out bounds.
							var hit = DrawingCanvas.Strokes.HitTest(e.Strokes.GetBounds(), 10);
							if (hit.Count > 0)
							{
								DrawingCanvas.Strokes.Remove(hit);
							}
							handled = true;
						}
						break;
				}

				if (handled) break;
			}
		}

		/// <summary>
		/// Any finger contact switches ink off and records its id. Pen and mouse devices pass
		/// through unchanged.
		/// </summary>
		private void DrawingCanvas_PreviewStylusDown(object sender, System.Windows.Input.StylusDownEventArgs e)
		{
			var tabdev = e.StylusDevice.TabletDevice.Type;
			if (tabdev == TabletDeviceType.Touch)
			{
				lock (fingersTouching)
				{
					DrawingCanvas.EditingMode = InkCanvasEditingMode.None;
					if (!fingersTouching.Contains(e.StylusDevice.Id))
					{
						fingersTouching.Add(e.StylusDevice.Id);
					}
				}
			}
		}

		private void DrawingCanvas_PreviewStylusUp(object sender, System.Windows.Input.StylusEventArgs e)
		{
			var tabdev = e.StylusDevice.TabletDevice.Type;
			if (tabdev == TabletDeviceType.Touch)
			{
				lock (fingersTouching)
				{
					// The default mode comes back only when the last finger lifts and the mode is
					// still None, so a mode set meanwhile is kept.
					if (fingersTouching.Count == 1 && DrawingCanvas.EditingMode == InkCanvasEditingMode.None)
					{
						DrawingCanvas.EditingMode = GetDefaultInkMode();
					}
					fingersTouching.Remove(e.StylusDevice.Id);
				}
			}
		}

		/// <summary>
		/// Shows a temporary stroke for incoming remote points. FIRST replaces any earlier one,
		/// INCREMENT extends it, and LAST removes it. Because it lives in the canvas collection,
		/// each change also raises ContentChanged.
		/// </summary>
		public void UpdateRawPoints(StylusPoint[] points, RawStrokeMode mode)
		{
			lock (rawStrokeLockingObj)
			{
				switch (mode)
				{
					case RawStrokeMode.FIRST:
						RemoveRawStroke();
						CreateOrAddRawStrokePoints(points);
						break;
					case RawStrokeMode.INCREMENT:
						CreateOrAddRawStrokePoints(points);
						break;
					case RawStrokeMode.LAST:
						RemoveRawStroke();
						break;
				}
			}

		}
		
		private void CreateOrAddRawStrokePoints(StylusPoint[] points)
		{
			// Empty batches are skipped, so if FIRST arrives with no points, the next INCREMENT
			// creates the stroke.
			if (points.Length == 0)
			{
				return;
			}
			var sp = new StylusPointCollection(points);
			if (rawStroke == null)
			{
				rawStroke = new Stroke(sp);
				DrawingCanvas.Strokes.Add(rawStroke);
			}
			else
			{
				rawStroke.StylusPoints.Add(sp);
			}
		}

		/// <summary>
		/// The temporary remote stroke on the canvas, or null when none is shown.
		/// </summary>
		private Stroke rawStroke = null;

		private void RemoveRawStroke()
		{
			if (rawStroke != null)
			{
				DrawingCanvas.Strokes.Remove(rawStroke);
				rawStroke = null;
			}
		}

		bool disposed = false;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Repeated calls do nothing. Freezing the brush means its ImageSource cannot be set
		/// afterwards.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposed)
				return;

			if (disposing)
			{
				Pages.Clear();
				_BackBrush.ImageSource = null;
				_BackBrush.Freeze();
			}

			disposed = true;
		}
		/// <summary>
		/// Hides only the ink layer. The background and the bars stay visible.
		/// </summary>
		public void HideContent()
		{
			this.DrawingCanvas.Visibility = Visibility.Hidden;
		}

		public void ShowContent()
		{
			this.DrawingCanvas.Visibility = Visibility.Visible;
		}

		public object[] DetachPages()
		{
			// The shown page takes back the canvas strokes before it leaves, and the stored index
			// -1 lets AddNewPage select and show the blank page that is left behind, so the
			// control never runs with an empty list. AttachPages only appends and selects nothing.
			DeactivatePage(SelectedPage);
			_selectedPageIndex = -1;
			// Returns the DrawingPage objects as object[] for AttachPages.
			var pages = Pages.ToArray();
			Pages.Clear();
			AddNewPage();
			return pages;
		}

		/// <summary>
		/// Appends after whatever pages are present, without events, bookmark changes or selection.
		/// Every element must be a DrawingPage.
		/// </summary>
		public void AttachPages(object[] pages)
		{
			foreach(var pg in pages)
			{
				Pages.Add((DrawingPage)pg);
			}
		}

		
	}
}
