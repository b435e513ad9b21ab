using System.Windows;

namespace SoftstarterServiceTool.Controls
{
    /// <summary>
    /// Shows a splash window (a SplashWindow) while the program waits, and closes it.
    /// </summary>
    public static class DoSplash
    {
        public static Window Splasher { get; set; }

        public static void ViewSplasher()
        {
            Splasher.Show();
        }

        public static void CloseSplasher()
        {
            Splasher.Close();
            Splasher = null;
        }
    }
}
