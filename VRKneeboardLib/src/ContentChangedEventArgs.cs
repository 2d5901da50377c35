namespace VRKneeboardLib
{
    using System;

    /// <summary>
    /// Event argument for when the content of the page has changed.
    /// </summary>
    public class ContentChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Constructs the class.
        /// </summary>
        /// <param name="guid">The GUID of the library the page belongs to.</param>
        /// <param name="page">The page number.</param>
        public ContentChangedEventArgs(Guid guid, int page)
        {
            // Only the library GUID and page are carried, so handlers must read the changed
            // content themselves.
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
