using System.Drawing;
using System.Windows.Forms;

namespace OutlookAddIn1
{
    /// <summary>
    /// Turns an icon into the IPictureDisp that ribbon getImage callbacks return.
    /// </summary>
    internal class PictureDispConverter : AxHost
    {
        private PictureDispConverter()
            : base(string.Empty)
        {
        }

        public static stdole.IPictureDisp ToIPictureDisp(Icon icon)
        {
            return (stdole.IPictureDisp)GetIPictureDispFromPicture(icon.ToBitmap());
        }
    }
}
