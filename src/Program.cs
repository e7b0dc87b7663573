/*
 * Runs the tray form on one STA UI thread, and a named mutex makes any second launch exit at once.
 */
namespace ScreenLockTimer;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // The using holds the mutex until Main returns, which is for the whole run.
        using var mutex = new System.Threading.Mutex(true, "ScreenLockTimer_SingleInstance", out var createdNew);
        if (!createdNew)
        {
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // 起動直後は表示せず、システムトレイに常駐する。
        Application.Run(new LauncherForm());
    }
}
