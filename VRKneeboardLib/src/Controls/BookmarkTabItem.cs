/*
 * Keeps a page number and a copy of a zoom transform as a bookmark, writes them into a JSON object
 * and rebuilds them from one, and shows a bookmark as a tab whose header is a text block holding
 * its title. Parse reads the same keys that Save writes, so the two must change together.
 */
using System.Windows.Controls;
using Windows.Data.Json;
using System.Windows.Media;

namespace VRKneeboardLib.Controls
{
    public class NotesBookmark
    {
        public int Page { get; internal set; }
        public ScaleTransform Scale { get; internal set; }

        public NotesBookmark(int page, ScaleTransform scale)
        {
            Page = page;
            // The transform is cloned so later changes to the caller's transform do not move the
            // saved view.
            Scale = scale.Clone();
        }

        public void Save(JsonObject config, string filesdir)
        {
            config.Add("Page", JsonValue.CreateNumberValue(Page));
            // Center is stored as CX/CY and the factors as SX/SY in a nested object under the
            // Scale key.
            JsonObject jso = new JsonObject
            {
                {"CX", JsonValue.CreateNumberValue(Scale.CenterX)},
                {"CY", JsonValue.CreateNumberValue(Scale.CenterY)},
                {"SX", JsonValue.CreateNumberValue(Scale.ScaleX)},
                {"SY", JsonValue.CreateNumberValue(Scale.ScaleY)}
            };
            config.Add("Scale", jso);
        }
        public static NotesBookmark Parse(JsonObject config)
        {
            // JSON numbers are doubles, so the cast drops any fraction, e.g. 3.0 becomes page 3.
            int page = (int)config["Page"].GetNumber();
            JsonObject jso = config["Scale"].GetObject();
            // ScaleTransform takes the factors before the center, which is the reverse of the
            // order Save writes them.
            ScaleTransform scale = new ScaleTransform(
                jso["SX"].GetNumber(),
                jso["SY"].GetNumber(),
                jso["CX"].GetNumber(),
                jso["CY"].GetNumber());
            return new NotesBookmark(page, scale);
        }
    }

    public class BookmarkTabItem : TabItem
    {
        public NotesBookmark Bookmark { get; }
        /// <summary>
        /// The cast assumes Header is still the TextBlock set by the constructor; any other header
        /// makes it throw.
        /// </summary>
        public string Title { get { return ((TextBlock)Header).Text; } }

        public BookmarkTabItem(string title, NotesBookmark bookmark)
        {
            Header = new TextBlock() { Text = title };
            Content = null;
            Bookmark = bookmark;
        }
    }
}
