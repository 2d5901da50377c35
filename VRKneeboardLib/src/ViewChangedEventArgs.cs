namespace VRKneeboardLib
{
    using System;

    /// <summary>
    /// Event argument for when a view has changed.  This might mean panning, zooming,
    /// resizing, or pin changes.
    /// </summary>
    public class ViewChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Constructs the class.
        /// </summary>
        /// <param name="guid">The GUID of the library the page belongs to.</param>
        /// <param name="width">The width of the view.</param>
        /// <param name="height">The height of the view.</param>
        /// <param name="scaleX">The horizontal scalar of the view.</param>
        /// <param name="scaleY">The vertical scalar of the view.</param>
        /// <param name="centerX">The horizontal center of the view.</param>
        /// <param name="centerY">The vertical center of the view.</param>
        public ViewChangedEventArgs(Guid guid, double width, double height, double scaleX, double scaleY, double centerX, double centerY)
        {
            // All values are stored as given, with no check that the sizes or scales are positive.
            // The units and the coordinate space of the centre are set by the code that raises the
            // event.
            this.Guid = guid;
            this.Width = width;
            this.Height = height;
            this.ScaleX = scaleX;
            this.ScaleY = scaleY;
            this.CenterX = centerX;
            this.CenterY = centerY;
        }

        /// <summary>
        /// The GUID of the corresponding library.
        /// </summary>
        public Guid Guid { get; }

        /// <summary>
        /// The width of the view.
        /// </summary>
        public double Width { get; }

        /// <summary>
        /// The height of the view.
        /// </summary>
        public double Height { get; }

        /// <summary>
        /// The horizontal scalar of the view.
        /// </summary>
        public double ScaleX { get; }

        /// <summary>
        /// The vertical scalar of the view.
        /// </summary>
        public double ScaleY { get; }

        /// <summary>
        /// The horizontal center of the view.
        /// </summary>
        public double CenterX { get; }

        /// <summary>
        /// The vertical center of the view.
        /// </summary>
        public double CenterY { get; }
    }
}
