/*
 * Enables visual styles and GDI text rendering for WinForms controls; Program calls this before it
 * creates the main window.
 */
namespace RensaTia.Launcher;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
