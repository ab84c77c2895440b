/*
 * Turns one large icon of a file into a frozen WPF image through the Win32 ExtractIconEx call, and
 * destroys the native icon handle once the image is made or has failed.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GarlanixUIUtilities.Helpers
{
    public static class ApplicationIconHelper
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint ExtractIconEx(string lpszFile, int nIconIndex, IntPtr[] phiconLarge, IntPtr[] phiconSmall, uint nIcons);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// The large icon at that index of an executable, library or icon file, or null when there
        /// is none.
        /// </summary>
        public static ImageSource GetExeLargeIcon(string path, int index = 0)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            IntPtr[] largeIcons = new IntPtr[1];
            try
            {
                // ExtractIconEx returns how many icons it extracted. Passing null for the small
                // array asks only for the large icon, and a zero count or an empty handle means
                // the file has no icon at that index.
                if (ExtractIconEx(path, index, largeIcons, null, 1) == 0 || largeIcons[0] == IntPtr.Zero)
                {
                    return null;
                }

                BitmapSource icon = Imaging.CreateBitmapSourceFromHIcon(largeIcons[0], Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // Freezing makes the image read-only and usable from threads other than the one
                // that created it.
                icon.Freeze();
                return icon;
            }
            catch (Exception ex)
            {
                GarlanixTracer.TraceWarning($"ApplicationIconHelper.GetExeLargeIcon() - No icon from {path}: {ex.Message}");
                return null;
            }
            finally
            {
                // Runs after the return, after a failed conversion and after an exception, so an
                // extracted handle is destroyed whether or not the conversion worked.
                if (largeIcons[0] != IntPtr.Zero)
                {
                    DestroyIcon(largeIcons[0]);
                }
            }
        }
    }
}
