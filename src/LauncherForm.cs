/*
 * Stays hidden in the tray and, every 20 seconds, compares the current time with the parsed
 * windows, opening one modal overlay when a window first contains the current time. A set of
 * already-fired window keys keeps the same window from reopening the overlay after it has closed
 * early, and the first check on a new day clears that set. Closing is refused unless the tray
 * menu's exit has set the flag first.
 */
namespace ScreenLockTimer;

// このアプリの本体。システムトレイに常駐し、
// 定期的にスケジュールを確認して、時間になったら OverlayForm を表示する。
public class LauncherForm : Form
{
    private readonly System.Timers.Timer _watchTimer;
    private readonly NotifyIcon _trayIcon;
    private readonly ContextMenuStrip _trayMenu;
    private bool _allowClose;

    // 同じスケジュール行で同じ日に二度表示しないように記録する
    private readonly HashSet<string> _triggeredToday = new HashSet<string>();
    private DateTime _lastCheckedDate = DateTime.Today;

    public LauncherForm()
    {
        // タスクバーアイコンを出さない
        ShowInTaskbar = false;

        _trayMenu = new ContextMenuStrip();
        _trayMenu.Items.Add("強制シャット", null, (_, _) => ShowOverlay());
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add("終了", null, (_, _) => ExitApp());

        _trayIcon = new NotifyIcon
        {
            Icon = LoadAppIcon(),
            Text = "ScreenLockTimer (常駐中)",
            Visible = true,
            ContextMenuStrip = _trayMenu
        };

        // The hidden form never shows, so its handle is made here: Close needs it to end
        // Application.Run, and the timer needs it to call CheckSchedule on this thread.
        CreateHandle();
        // With a 20-second interval, an overlay can appear up to that long after a window opens.
        _watchTimer = new System.Timers.Timer { Interval = 20000, SynchronizingObject = this };
        _watchTimer.Elapsed += (_, _) => CheckSchedule();
        _watchTimer.Start();

        // 常駐開始時点で時間内なら即時表示
        CheckSchedule();
    }

    private static Icon LoadAppIcon()
    {
        try
        {
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        }
        catch (Exception)
        {
            return SystemIcons.Application;
        }
    }

    // 常駐中は不可視（トレイのみに存在）
    protected override void SetVisibleCore(bool value)
    {
        // Always passes false, so Application.Run can never show this form.
        base.SetVisibleCore(false);
    }

    private void CheckSchedule()
    {
        var now = DateTime.Now;
        if (now.Date != _lastCheckedDate)
        {
            _triggeredToday.Clear();
            _lastCheckedDate = now.Date;
        }

        foreach (var range in IniSchedule.ParseRanges())
        {
            var key = $"{range.Start}-{range.End}";
            // Both bounds are inclusive; e.g. window 10:00:00-10:10:00 matches at 10:00:00 and at
            // 10:10:00. The break means at most one overlay is opened per check.
            if (now.TimeOfDay >= range.Start && now.TimeOfDay <= range.End && !_triggeredToday.Contains(key))
            {
                _triggeredToday.Add(key);
                ShowOverlay();
                break;
            }
        }
    }

    private void ShowOverlay()
    {
        using var overlay = new OverlayForm();
        // ShowDialog blocks here until the overlay closes, and the using then disposes it.
        _ = overlay.ShowDialog(this);
    }

    private void ExitApp()
    {
        _allowClose = true;
        _trayIcon.Visible = false;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only user-initiated closes are refused; other close reasons such as shutdown go through
        // and clean up the timer and icon.
        if (!_allowClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            return;
        }
        _watchTimer.Stop();
        _trayIcon.Visible = false;
        base.OnFormClosing(e);
    }
}
