namespace VRKneeboardLib
{
    using System;

    /// <summary>
    /// Event argument for when a page has been removed from the library.
    /// </summary>
    public class PageDeletedEventArgs : EventArgs
    {
        /// <summary>
        /// Constructs the class.
        /// </summary>
        /// <param name="guid">The GUID of the library the page belongs to.</param>
        /// <param name="page">The page number.</param>
        public PageDeletedEventArgs(Guid guid, int page)
        {
            // The page number is whatever the raiser passes, with no range check made here.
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
