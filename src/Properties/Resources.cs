/*
 * Loads the banner pictures from resources embedded in the add-in's assembly, decoding a fresh
 * Bitmap on every property read, so each caller owns the instance it gets.
 */
using System.Drawing;
using System.Reflection;

namespace OutlookAddIn1.Properties
{
    /// <summary>
    /// Banner images read from the assembly's embedded resources.
    /// </summary>
    internal class Resources
    {
        internal static Bitmap MessageNotEncrypted_TEXT
        {
            get { return Load("OutlookAddIn1.Images.MessageNotEncrypted_TEXT.jpg"); }
        }

        internal static Bitmap MessageNotEncrypted_ICON
        {
            get { return Load("OutlookAddIn1.Images.MessageNotEncrypted_ICON.jpg"); }
        }

        private static Bitmap Load(string name)
        {
            // A name with no resource gives a null stream and the Bitmap constructor throws; the
            // stream is left open because a Bitmap made from a stream needs it for its lifetime.
            return new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream(name));
        }
    }
}
