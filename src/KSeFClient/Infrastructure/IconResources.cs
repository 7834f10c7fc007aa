using System.Drawing;

namespace KSeFClient.Infrastructure
{
    /// <summary>
    /// Ikony programu. The original images are not in the tree: every member is a blank
    /// (transparent) placeholder of the size its control uses.
    /// </summary>
    public static class IconResources
    {
        public static readonly Image Settings = Blank(18, 18);
        public static readonly Image Sync = Blank(16, 16);
        public static readonly Image Info = Blank(16, 16);
        public static readonly Image Download = Blank(16, 16);
        public static readonly Image Logout = Blank(16, 16);
        public static readonly Image HelpOutline = Blank(16, 16);
        public static readonly Image VerifiedUser = Blank(16, 16);
        public static readonly Image ContentCopy = Blank(16, 16);
        public static readonly Image Search = Blank(16, 16);
        public static readonly Image SelectAll = Blank(16, 16);
        public static readonly Image Deselect = Blank(16, 16);
        public static readonly Image Close = Blank(16, 16);
        public static readonly Image Undo = Blank(16, 16);
        public static readonly Image KSeFLogoFull = Blank(352, 264);

        private static Image Blank(int width, int height)
        {
            return new Bitmap(width, height);
        }
    }
}
