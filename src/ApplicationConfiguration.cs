// What the Windows Forms SDK generates on .NET 6 and later; net48 has no generator for it.
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
