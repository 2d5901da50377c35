/*
 * Immutable event data naming a panel by Guid, with an optional name, position and byte payload.
 */
using System;

namespace VRKneeboardLib
{
    public class PanelInfoEventArgs : EventArgs
    {
        public Guid Guid { get; }

        public string Name { get; }
        public int Position { get; }

        public byte[] Data { get; }

        /// <summary>
        /// Omitted arguments leave Name and Data null and Position at -1.
        /// </summary>
        public PanelInfoEventArgs(Guid guid, string name = null, int pos = -1, byte[] data = null)
        {
            Guid = guid;
            Name = name;
            Position = pos;
            Data = data;
        }
    }
}
