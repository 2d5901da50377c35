namespace VRKneeboardLib
{
    using System;

    /// <summary>
    /// Event argument for when the cursor has been updated/moved.
    /// </summary>
    public class CursorUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// Constructs the class.
        /// </summary>
        /// <param name="guid">The GUID of the library it belongs to.</param>
        /// <param name="x">The X coordinate.</param>
        /// <param name="y">The Y coordinate.</param>
        public CursorUpdatedEventArgs(Guid guid, double x, double y)
        {
            // The coordinates are stored unchecked; their coordinate space is whatever the raiser
            // uses, and values outside the view are not rejected here.
            this.Guid = guid;
            this.X = x;
            this.Y = y;
        }

        /// <summary>
        /// The GUID of the library it belongs to.
        /// </summary>
        public Guid Guid { get; }

        /// <summary>
        /// The X coordinate.
        /// </summary>
        public double X { get; }

        /// <summary>
        /// The Y coordinate.
        /// </summary>
        public double Y { get; }
    }
}
