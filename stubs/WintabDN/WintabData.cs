// Stand-in for the part of WintabDN that src/WintabDN lacks: no Wintab driver is present.
// Reads packets from a context; with no driver there are none, so every read is empty.

namespace WintabDN
{
    public class CWintabData
    {
        private readonly CWintabContext _context;

        public CWintabData(CWintabContext context)
        {
            _context = context;
        }

        public WintabPacket GetDataPacket(uint hctx, uint packetId)
        {
            return new WintabPacket();
        }

        public WintabPacketExt GetDataPacketExt(uint hctx, uint packetId)
        {
            return new WintabPacketExt();
        }
    }
}
