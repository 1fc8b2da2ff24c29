/*
 * Turns on visual styles, default text rendering and per-monitor DPI scaling for Windows Forms.
 */
namespace IxreTra;

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
