/*
 * Claims a launcher slot before any UI setup and exits with a notice when every slot is taken;
 * otherwise it runs the main window with the loaded settings.
 */
using System.Windows.Forms;

namespace RensaTia.Launcher;

internal static class Program
{
    const string LimitCaption = "RensaTia — window limit";

    [STAThread]
    static void Main()
    {
        // The using keeps the slot's mutex owned until Application.Run returns, then releases it
        // on this same thread.
        using var slot = LauncherSlot.Acquire();
        if (slot is null)
        {
            MessageBox.Show(
                $"RensaTia is already open in all {LauncherSlot.Max} allowed windows.\n\n" +
                "Close one of them and start the launcher again.",
                LimitCaption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm(LauncherConfig.Load(), slot));
    }
}
