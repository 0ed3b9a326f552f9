using System.Drawing;

namespace ZipBotDll.Properties
{
    /// <summary>
    /// The dialog's art, embedded in ZipBotDll (blank placeholders).
    /// </summary>
    internal class Resource1
    {
        internal static Icon robothead2
        {
            get { return new Icon(typeof(Resource1).Assembly.GetManifestResourceStream("ZipBotDll.Properties.robothead2.ico")); }
        }

        internal static Image welvevel_zipbot_purchase
        {
            get { return Image.FromStream(typeof(Resource1).Assembly.GetManifestResourceStream("ZipBotDll.Properties.welvevel_zipbot_purchase.png")); }
        }
    }
}
