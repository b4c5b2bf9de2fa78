using System.Drawing;
using System.Windows.Forms;

namespace ScreenTransfer
{
    public class User32
    {
        public static Rectangle GetPrimaryDisplayRect()
        {
            return Screen.PrimaryScreen.Bounds;
        }
    }
}
