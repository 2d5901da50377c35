namespace VRKneeboardLib
{
    using System;

    /// <summary>
    /// Event argument for when a page has changed.
    /// </summary>
    public class PageChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Constructs the class.
        /// </summary>
        /// <param name="guid">The GUID of the library the page belongs to.</param>
        /// <param name="page">The page number.</param>
        public PageChangedEventArgs(Guid guid, int page)
        {
            // The values are stored as given; the page number is not checked against the library's
            // page count.
            this.Guid = guid;
            this.Page = page;
        }

        /// <summary>
        /// The GUID of the library the page belongs to.
        /// </summary>
        public Guid Guid { get; }

        /// <summary>
        /// The page number.
        /// </summary>
        public int Page { get; }
    }
}
