using System.Drawing;

namespace DotLiteServer2.Properties
{
    /// <summary>
    /// The program's resources: the tray icon, embedded from Properties/icon.ico (a blank placeholder).
    /// </summary>
    internal class Resources
    {
        /// <summary>
        /// Each read builds a new Icon from the embedded icon.ico resource.
        /// </summary>
        internal static Icon icon
        {
            get { return new Icon(typeof(Resources), "icon.ico"); }
        }
    }
}
