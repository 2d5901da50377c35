/*
 * Holds one page of plain text and stores it as Text{pagenum}.txt in a project directory, with
 * Save writing the file and Parse reading it back. File names are not zero-padded, so page 3 is
 * Text3.txt.
 */
using Windows.Data.Json;
using Windows.Foundation;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using Windows.Data.Pdf;

namespace VRKneeboardLib.Controls
{
    public class TextPage
    {
        public string Text { get; set; } = "";

        public TextPage(string text = "")
        {
            // A null argument leaves Text as the empty string.
            if ( text != null )
            {
                Text = text;
            }
        }

        public void Save(JsonObject config, string filesdir, int pagenum)
        {
            File.WriteAllText(Path.Combine(filesdir, $"Text{pagenum}.txt"), Text);
        }

        public static TextPage Parse(JsonObject config, string filesdir, int pagenum)
        {
            // ReadAllText throws if the page's text file is absent.
            return new TextPage(File.ReadAllText(Path.Combine(filesdir, $"Text{pagenum}.txt")));
        }
    }
}
