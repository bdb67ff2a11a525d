using System.Windows.Forms;

namespace LS4AddChannelName
{
    /// <summary>
    /// Application start-up settings, as the Windows Forms templates of newer .NET generate them.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
