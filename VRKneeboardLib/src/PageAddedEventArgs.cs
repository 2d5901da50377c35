namespace VRKneeboardLib
{
    using System;

    /// <summary>
    /// Event argument for when a page has been added.
    /// </summary>
    public class PageAddedEventArgs : EventArgs
    {
        /// <summary>
        /// Constructs the class.
        /// </summary>
        /// <param name="guid">The GUID of the library the page belongs to.</param>
        /// <param name="page">The page number.</param>
        public PageAddedEventArgs(Guid guid, int page)
        {
            // The page number's base is not set here; it is whatever the raiser passes.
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
