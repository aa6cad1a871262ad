internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // SetHighDpiMode only takes effect before the first window is created, so this must run at
        // startup ahead of any form.
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
#if NET
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
#endif
    }
}
