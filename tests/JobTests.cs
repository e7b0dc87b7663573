/*
 * One test a job, each through the program's own forms as they run under Xvfb with the stand-ins of
 * stubs/. The schedule and the image log are the files beside the test assembly, so the tests run
 * one at a time.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScreenLockTimer.Tests;

public class JobTests
{
    /// <summary>
    /// Win32 ShowWindow returns zero when the window was hidden before the call and nonzero when it
    /// was visible, which the lockdown test reads as the taskbar's state.
    /// </summary>
    private const int SW_HIDE = 0;
    private const int SW_SHOW = 5;

    /// <summary>
    /// Each lock appends one line to this log, so the tests count lines to count locks and read the
    /// last line for the picked image.
    /// </summary>
    private static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "imagelog.txt");

    [DllImport("user32.dll")]
    private static extern nint FindWindow(string? lpClassName, string? lpWindowName);

    [DllImport("user32.dll")]
    private static extern int ShowWindow(nint hWnd, int nCmdShow);

    // The stand-in's keyboard: returns nonzero when the installed hook swallowed the key.
    [DllImport("user32.dll")]
    private static extern nint PressKey(int vk, int down);

    [Fact]
    public void MainRunsOneHiddenInstanceInTheTray()
    {
        // The window began a second ago and runs thirty seconds, so startup locks at once.
        Schedule(Window(-1, 30));
        // A background thread cannot keep the test process alive if Main never returns.
        var main = new Thread(RunMain) { IsBackground = true };
        LauncherForm? launcher = null;
        WhileLocked(main.Start, overlay =>
        {
            // The overlay's owner is the launcher that Main built.
            launcher = (LauncherForm)overlay.Owner!;
            var second = new Thread(RunMain) { IsBackground = true };
            second.Start();
            // While the first instance runs, a second Main has to return within five seconds.
            Assert.True(second.Join(5000));
        });

        // Unlocking leaves the launcher hidden, with only the tray icon showing.
        Assert.False(launcher!.Visible);
        var tray = Field<NotifyIcon>(launcher, "_trayIcon");
        Assert.True(tray.Visible);
        Assert.Equal(new[] { "強制シャット", "終了" }, tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Select(i => i.Text));
        // Main's message loop runs on the main thread, so the click is sent there through Invoke.
        launcher.Invoke(new Action(() => Click(launcher, "終了")));
        // The tray's exit item ends Main's loop, so the thread finishes.
        Assert.True(main.Join(5000));
    }

    [Fact]
    public void ScheduledWindowLocksOnceAndIsCheckedAgainEvery20Seconds()
    {
        var first = Window(-1, 8);
        // The malformed first line is skipped and the window after it still counts.
        Schedule("not a window", first);
        var shown = LogCount();
        LauncherForm? launcher = null;
        WhileLocked(() => launcher = new LauncherForm(), _ => { });
        // Escape ended it while its window still holds now, and the window has had its overlay.
        typeof(LauncherForm).GetMethod("CheckSchedule", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(launcher, null);
        Assert.Equal(shown + 1, LogCount());

        // The first window stays in the file and a new one opens a second from now, so the next
        // check should lock exactly once more.
        Schedule(first, Window(1, 40));
        var clock = Stopwatch.StartNew();
        WhileLocked(() =>
        {
            // The launcher's timer runs on this thread, so messages are pumped here for up to
            // thirty seconds, until the log grows.
            while (LogCount() == shown + 1 && clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }
        }, _ => { });
        Assert.Equal(shown + 2, LogCount());
        Click(launcher!, "終了");
    }

    [Fact]
    public void TrayLockEndsAtTheContainingWindowsEndElseAfterTenMinutes()
    {
        // An empty schedule leaves no containing window, so the tray lock runs ten minutes; after
        // the watcher's one-second wait the countdown reads 09:59 or 09:58.
        Schedule();
        var launcher = new LauncherForm();
        var countdown = "";
        WhileLocked(() => Click(launcher, "強制シャット"), overlay => countdown = Countdown(overlay));
        Assert.Matches("^09:5\\d$", countdown);

        // Inside a window that ends ninety seconds from now the tray lock ends with it, so about
        // one second later the countdown reads 01:29 or 01:28.
        Schedule(Window(-60, 90));
        WhileLocked(() => Click(launcher, "強制シャット"), overlay => countdown = Countdown(overlay));
        Assert.Matches("^01:2\\d$", countdown);
        Click(launcher, "終了");
    }

    [Fact]
    public void LockScreenCoversTheScreenAndRevealsThePickedImage()
    {
        var screen = SystemInformation.VirtualScreen;
        // Filling the screen-sized image with red shows, through one sampled pixel, that the
        // overlay draws the picked image across the screen.
        var image = Path.Combine(AppContext.BaseDirectory, "main2.png");
        using (var red = new Bitmap(screen.Width, screen.Height))
        {
            using (var g = Graphics.FromImage(red))
            {
                g.Clear(Color.Red);
            }
            red.Save(image, ImageFormat.Png);
        }
        try
        {
            Schedule(Window(-1, 30));
            LauncherForm? launcher = null;
            WhileLocked(() => launcher = new LauncherForm(), overlay =>
            {
                Assert.Equal(screen, overlay.Bounds);
                Assert.True(overlay.TopMost);
                // Thirty seconds less about one second of loading leaves a countdown in the
                // twenties, or in the teens if the load runs slow.
                Assert.Matches("^00:[12]\\d$", Countdown(overlay));
                Assert.StartsWith("会社名", Field<Label>(overlay, "_companyLabel").Text);
                using var shot = new Bitmap(1, 1);
                using (var g = Graphics.FromImage(shot))
                {
                    g.CopyFromScreen(screen.Right - 10, screen.Height / 2, 0, 0, shot.Size);
                }
                Assert.Equal(Color.Red.ToArgb(), shot.GetPixel(0, 0).ToArgb());
            });
            // The log's last line names the image that was shown.
            Assert.EndsWith("picked=main2.png", File.ReadAllLines(LogPath).Last());
            Click(launcher!, "終了");
        }
        finally
        {
            // Deleting the image keeps later tests, such as the one that expects no image, from
            // picking it up.
            File.Delete(image);
        }
    }

    [Fact]
    public void EscapeOrTheEndTimeUnlocksAndOtherClosesAreRefused()
    {
        // The launcher starts while the schedule is empty, so it does not lock on its own, and the
        // window written next only sets where the tray lock ends.
        Schedule();
        var launcher = new LauncherForm();
        Schedule(Window(-1, 30));
        var clock = Stopwatch.StartNew();
        WhileLocked(() => Click(launcher, "強制シャット"), overlay =>
        {
            // Closing the overlay on its own thread is refused, so it stays visible.
            overlay.Invoke(new Action(overlay.Close));
            Assert.True(overlay.Visible);
        });
        // Coming back well before the thirty-second end shows that the watcher's Escape ended the
        // lock.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));

        Schedule(Window(-1, 2));
        // A two-second window ends while the watcher sleeps, so by then the overlay has disposed
        // itself.
        WhileLocked(() => Click(launcher, "強制シャット"), overlay =>
        {
            Thread.Sleep(2500);
            Assert.True(overlay.IsDisposed);
        });
        Click(launcher, "終了");
    }

    [Fact]
    public void LockdownSwallowsShortcutsAndHidesTheTaskbarUntilUnlocked()
    {
        Schedule();
        var launcher = new LauncherForm();
        var taskbar = FindWindow("Shell_TrayWnd", null);
        Schedule(Window(-1, 30));
        WhileLocked(() => Click(launcher, "強制シャット"), overlay =>
        {
            // A zero return means the lockdown had already hidden the taskbar.
            Assert.Equal(0, ShowWindow(taskbar, SW_HIDE));
            Assert.True(Swallowed(Keys.LWin) && Swallowed(Keys.RWin));
            Assert.False(Swallowed(Keys.Tab) || Swallowed(Keys.Escape));
            // While Alt is held down, Tab, Escape and F4 are swallowed as well.
            PressKey((int)Keys.Menu, 1);
            Assert.True(Swallowed(Keys.Tab) && Swallowed(Keys.Escape) && Swallowed(Keys.F4));
            PressKey((int)Keys.Menu, 0);
            // Ctrl is held through xdotool, and the test waits until Control.ModifierKeys reports
            // it before it checks that Ctrl plus Escape is swallowed.
            Xdotool("keydown ctrl");
            SpinWait.SpinUntil(() => Control.ModifierKeys == Keys.Control, 2000);
            Assert.True(Swallowed(Keys.Escape));
            Xdotool("keyup ctrl");
        });
        // After unlocking, the taskbar is visible again and the Windows key goes through.
        Assert.NotEqual(0, ShowWindow(taskbar, SW_SHOW));
        Assert.False(Swallowed(Keys.LWin));
        Click(launcher, "終了");
    }

    [Fact]
    public void OnlyTheTrayExitClosesTheLauncher()
    {
        Schedule();
        var launcher = new LauncherForm();
        // A plain Close is refused, and only the tray's exit item disposes the launcher.
        launcher.Close();
        Assert.False(launcher.IsDisposed);
        Click(launcher, "終了");
        Assert.True(launcher.IsDisposed);
    }

    /// <summary>
    /// Runs the program's entry point on the calling thread, so its message loop lives there.
    /// </summary>
    private static void RunMain() => typeof(LauncherForm).Assembly.EntryPoint!.Invoke(null, null);

    /// <summary>
    /// For example, at 10:00:00 the call Window(-1, 30) gives "09:59:59-10:00:30".
    /// </summary>
    private static string Window(int fromSeconds, int toSeconds) =>
        $"{DateTime.Now.AddSeconds(fromSeconds):HH:mm:ss}-{DateTime.Now.AddSeconds(toSeconds):HH:mm:ss}";

    /// <summary>
    /// Called with no lines, this writes an empty schedule.
    /// </summary>
    private static void Schedule(params string[] lines) => File.WriteAllLines(IniSchedule.IniPath, lines);

    private static int LogCount() => File.Exists(LogPath) ? File.ReadAllLines(LogPath).Length : 0;

    private static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    private static string Countdown(OverlayForm overlay) => Field<Label>(overlay, "_countdownLabel").Text;

    /// <summary>
    /// Single needs exactly one item with this text, and PerformClick runs its handler on the
    /// calling thread.
    /// </summary>
    private static void Click(LauncherForm launcher, string item) =>
        Field<ContextMenuStrip>(launcher, "_trayMenu").Items.OfType<ToolStripMenuItem>().Single(i => i.Text == item).PerformClick();

    /// <summary>
    /// Sends a key-down only; a nonzero result means the hook swallowed the key.
    /// </summary>
    private static bool Swallowed(Keys key) => PressKey((int)key, 1) != 0;

    private static void Xdotool(string arguments) => Process.Start("xdotool", arguments)!.WaitForExit();

    /// <summary>
    /// Runs lockUp on this thread while another waits for the overlay, gives it a second to load,
    /// runs whileLocked there and then presses Escape; a failure on that thread fails the test.
    /// </summary>
    private static void WhileLocked(Action lockUp, Action<OverlayForm> whileLocked)
    {
        Exception? failure = null;
        var watcher = new Thread(() =>
        {
            try
            {
                var clock = Stopwatch.StartNew();
                OverlayForm? overlay;
                // Polls for a visible overlay for up to thirty seconds; a failed assert here is
                // caught below and thrown again on the test thread.
                while ((overlay = Application.OpenForms.OfType<OverlayForm>().FirstOrDefault(f => f.Visible)) == null)
                {
                    Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "no overlay opened");
                    Thread.Sleep(100);
                }
                Thread.Sleep(1000);
                whileLocked(overlay);
            }
            catch (Exception e)
            {
                failure = e;
            }
            finally
            {
                // Escape is pressed even after a failure, so the lock ends and lockUp can return.
                Xdotool("key Escape");
            }
        });
        watcher.Start();
        // If lockUp does not return until the lock ends, only the watcher's Escape lets this
        // thread go on.
        lockUp();
        watcher.Join();
        if (failure != null)
        {
            // Rethrowing through ExceptionDispatchInfo keeps the watcher's original stack trace.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
