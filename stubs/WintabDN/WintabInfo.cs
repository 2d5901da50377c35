// Stand-in for the part of WintabDN that src/WintabDN lacks: no Wintab driver is present.
// The driver queries: Wintab is reported unavailable, with no devices and no extensions.

namespace WintabDN
{
    public static class CWintabInfo
    {
        public static bool IsWintabAvailable()
        {
            return false;
        }

        public static uint GetNumberOfDevices()
        {
            return 0;
        }

        /// <summary>
        /// An empty context with default settings, which cannot be opened.
        /// </summary>
        public static CWintabContext GetDefaultDigitizingContext(ECTXOptionValues options)
        {
            return new CWintabContext();
        }

        public static int GetMaxPressure()
        {
            return 0;
        }

        public static WintabAxis GetTabletAxis(EAxisDimension dimension)
        {
            return new WintabAxis();
        }
    }

    public static class CWintabExtensions
    {
        /// <summary>
        /// 0xffffffff means that the extension was not found, which is always the case here.
        /// </summary>
        public static uint FindWTExtensionIndex(EWTXExtensionTag tag)
        {
            return 0xffffffff;
        }

        public static uint GetWTExtensionMask(EWTXExtensionTag tag)
        {
            return 0;
        }
    }
}
