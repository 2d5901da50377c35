using log4net;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using VRKneeboardLib;

namespace VRKneeboard.DCS
{
    /// <summary>
    /// The three sides, each with a display name.
    /// </summary>
    public enum Coalition { 
        [Description("Blue")]
        Blue,
        [Description("Neutral")]
        Neutral,
        [Description("Red")]
        Red
    }
}
