// Stand-in for the part of WintabDN that src/WintabDN lacks: no Wintab driver is present.
// A digitizing context holds its settings but never opens.

namespace WintabDN
{
    public class CWintabContext
    {
        public string Name { get; set; }
        public uint Device { get; set; }
        public uint Options { get; set; }
        public WTPKT PktData { get; set; }
        public WTPKT PktMode { get; set; }

        public int InOrgX { get; set; }
        public int InOrgY { get; set; }
        public int InExtX { get; set; }
        public int InExtY { get; set; }

        public int OutOrgX { get; set; }
        public int OutOrgY { get; set; }
        public int OutOrgZ { get; set; }
        public int OutExtX { get; set; }
        public int OutExtY { get; set; }
        public int OutExtZ { get; set; }

        /// <summary>
        /// There is no driver to open the context with, so this always fails.
        /// </summary>
        public bool Open(HWND hwnd, bool enable)
        {
            return false;
        }

        public void Close()
        {
        }

        public void SetOverlapOrder(bool toTop)
        {
        }
    }
}
