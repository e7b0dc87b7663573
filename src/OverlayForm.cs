/*
 * Covers every screen with a topmost borderless window that counts down to an end time and shows a
 * randomly picked background with a left-to-right reveal. On load it computes the end time,
 * installs a low-level keyboard hook that swallows the Windows keys and Alt/Ctrl shortcuts, and
 * hides the taskbar window. A 250 ms timer then updates the label and reasserts topmost until time
 * runs out. Escape or expiry goes through Unlock, which sets the flag that lets OnFormClosing
 * proceed. RestoreEnvironment then unhooks, shows the taskbar and detaches the session handler
 * exactly once, including when the session ends.
 */
using Microsoft.Win32;
using System.Drawing.Drawing2D;

namespace ScreenLockTimer;

public class OverlayForm : Form
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;

    private const int VK_TAB = 0x09;
    private const int VK_ESCAPE = 0x1B;
    private const int VK_LWIN = 0x5B;
    private const int VK_RWIN = 0x5C;
    private const int VK_F4 = 0x73;

    /// <summary>
    /// Fallback lock length used when no window contains the current time; it is also the label's
    /// initial text.
    /// </summary>
    private const int LockMinutes = 10;

    private readonly Label _countdownLabel;
    private readonly Label _companyLabel;
    private readonly PictureBox _backgroundBox;
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// Kept in a field so the delegate handed to native code is not garbage-collected while the
    /// hook is installed.
    /// </summary>
    private readonly LowLevelKeyboardProc _hookProc;

    private DateTime _endTime;
    private bool _unlocked;
    private nint _hookId = IntPtr.Zero;

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
    private static extern nint GetModuleHandle(string lpModuleName);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint FindWindow(string? lpClassName, string? lpWindowName);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int ShowWindow(nint hWnd, int nCmdShow);

    private const int SW_HIDE = 0;
    private const int SW_SHOW = 5;

    public OverlayForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // VirtualScreen spans all monitors, so one form covers every screen.
        Bounds = SystemInformation.VirtualScreen;
        TopMost = true;
        ShowInTaskbar = false;
        BackColor = Color.Black;
        Cursor = Cursors.No;
        // KeyPreview lets the form's KeyDown see Escape even when a child control has focus.
        KeyPreview = true;

        _hookProc = HookCallback;
        KeyDown += OverlayForm_KeyDown;

        _backgroundBox = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.CenterImage,
            BackColor = Color.Black
        };
        LoadBackgroundImage();

        _countdownLabel = new Label
        {
            AutoSize = false,
            Size = new Size(420, 150),
            Text = FormatRemaining(TimeSpan.FromMinutes(LockMinutes)),
            ForeColor = Color.White,
            BackColor = Color.Black,
            Font = new Font("Consolas", 72, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
        };

        _companyLabel = new Label
        {
            AutoSize = true,
            Text = "会社名：Sample Company\r\nメール：contact@company.example\r\nHP：https://www.company.example",
            ForeColor = Color.White,
            BackColor = Color.Black,
            Font = new Font("Yu Gothic UI", 16, FontStyle.Regular),
            Padding = new System.Windows.Forms.Padding(12)
        };

        Controls.Add(_backgroundBox);
        Controls.Add(_countdownLabel);
        Controls.Add(_companyLabel);

        // Controls added later sit lower in z-order, so both labels must be brought above the
        // fill-docked picture box.
        _countdownLabel.BringToFront();
        _companyLabel.BringToFront();

        _timer = new System.Windows.Forms.Timer { Interval = 250 };
        _timer.Tick += Timer_Tick;
    }

    private void LoadBackgroundImage()
    {
        var path = IniSchedule.GetRandomImagePath();
        try
        {
            var logPath = Path.Combine(AppContext.BaseDirectory, "imagelog.txt");
            // Each pick is appended with its time to imagelog.txt, and any write failure is
            // ignored so the overlay still opens.
            File.AppendAllText(
                logPath,
                $"{DateTime.Now:HH:mm:ss} picked={(path == null ? "null" : Path.GetFileName(path))}\r\n");
        }
        catch (Exception)
        {
            // ログ書き込み失敗は無視する
        }
        try
        {
            if (path != null)
            {
                // FileStream でファイルを掴んだままにするとプロセス終了まで読み取りロックが残り、
                // 次回起動時にファイルが削除できなくなるため、バイト列に読んですぐ閉じる
                // Image は元のストリームを使い続けるので、MemoryStream は閉じずに画像へ預ける
                var ms = new System.IO.MemoryStream(File.ReadAllBytes(path));
                _backgroundBox.Image = Image.FromStream(ms);
            }
        }
        catch (Exception)
        {
            // 画像の読み込みに失敗しても、黒背景のまま継続する
        }
    }

    private System.Windows.Forms.Timer? _revealTimer;
    private int _revealStep;
    private const int RevealSteps = 10;       // 左→右に広がるステップ数
    private const int RevealIntervalMs = 16;  // 約 160ms かけて広がる

    private void StartRevealAnimation()
    {
        // 初期状態は空（何も見えない）
        _backgroundBox.Region = new Region(new Rectangle(0, 0, 0, ClientSize.Height));
        _revealStep = 0;
        _revealTimer = new System.Windows.Forms.Timer { Interval = RevealIntervalMs };
        _revealTimer.Tick += RevealTimer_Tick;
        _revealTimer.Start();
    }

    private void RevealTimer_Tick(object? sender, EventArgs e)
    {
        _revealStep++;
        var oldRegion = _backgroundBox.Region;
        if (_revealStep >= RevealSteps)
        {
            // On the last step the region is removed instead of set to full width, which drops
            // clipping entirely.
            _backgroundBox.Region = null;
            _revealTimer?.Stop();
            _revealTimer?.Dispose();
            _revealTimer = null;
        }
        else
        {
            // Multiplying before dividing keeps integer precision; e.g. 1920 wide at step 3 gives
            // 1920*3/10 = 576 pixels shown.
            var width = ClientSize.Width * _revealStep / RevealSteps;
            _backgroundBox.Region = new Region(new Rectangle(0, 0, width, ClientSize.Height));
        }
        _backgroundBox.Invalidate();
        // The replaced region is disposed only after the new one is assigned, so each tick
        // releases the previous one.
        oldRegion?.Dispose();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Positions are set here because ClientSize reflects the final bounds once loaded; the
        // lower label's bottom edge sits 24 px above the screen's bottom.
        _countdownLabel.Location = new Point(24, 24);
        _companyLabel.Location = new Point(24, ClientSize.Height - _companyLabel.PreferredSize.Height - 24);

        // スケジュールの時間帯と重なる時は、その時間帯の終了時刻で解除する。
        // 10:57:12 のように分が0ではない時刻でも、指定された終了時刻をそのまま使う。
        _endTime = DetermineEndTime();

        _hookId = SetHook(_hookProc);
        // タスクバーを隠してランチャー起動を防ぐ
        ShowWindow(FindWindow("Shell_TrayWnd", null), SW_HIDE);
        // Logoff or shutdown can end the process without a normal close, so this handler restores
        // the hook and taskbar in that case.
        SystemEvents.SessionEnding += SystemEvents_SessionEnding;

        StartRevealAnimation();

        // The countdown starts only after _endTime is set, so no tick reads its default value.
        _timer.Start();
        Activate();
        BringToFront();
    }

    /// <summary>
    /// Uses the first window containing now, inclusive at both ends; e.g. at 10:57:12 in window
    /// 10:50:00-11:05:30 the end is today at 11:05:30. When none matches, as with the tray menu's
    /// manual trigger outside a window, the lock lasts LockMinutes from now.
    /// </summary>
    private static DateTime DetermineEndTime()
    {
        var now = DateTime.Now;
        foreach (var range in IniSchedule.ParseRanges())
        {
            if (now.TimeOfDay >= range.Start && now.TimeOfDay <= range.End)
            {
                return now.Date + range.End;
            }
        }
        return now.AddMinutes(LockMinutes);
    }

    private void SystemEvents_SessionEnding(object? sender, SessionEndingEventArgs e)
    {
        RestoreEnvironment();
    }

    private void OverlayForm_KeyDown(object? sender, KeyEventArgs e)
    {
        // A plain Escape passes the hook, which blocks Escape only together with Alt or Ctrl, so
        // this is the user's way to unlock early.
        if (e.KeyCode == Keys.Escape)
        {
            Unlock();
        }
    }

    private void Unlock()
    {
        // Timer expiry and Escape can both arrive, so the flag makes the second call a no-op.
        if (_unlocked)
        {
            return;
        }
        _unlocked = true;
        _timer.Stop();
        // Close reports UserClosing, so _unlocked has to be set beforehand or OnFormClosing would
        // cancel it.
        Close();
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        var remaining = _endTime - DateTime.Now;
        if (remaining <= TimeSpan.Zero)
        {
            Unlock();
            return;
        }

        _countdownLabel.Text = FormatRemaining(remaining);

        // Setting topmost and bringing the form to the front on every tick keeps other windows
        // from staying above the overlay.
        if (!TopMost)
        {
            TopMost = true;
        }
        BringToFront();
    }

    private static string FormatRemaining(TimeSpan t)
    {
        if (t < TimeSpan.Zero)
        {
            t = TimeSpan.Zero;
        }
        // ミリ秒は表示しない（不要な小数点以下の文字を非表示）
        return $"{(int)t.TotalMinutes:D2}:{t.Seconds:D2}";
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // User closes are cancelled until Unlock sets the flag; other reasons, such as a system
        // shutdown, proceed and restore the environment.
        if (!_unlocked && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            return;
        }

        RestoreEnvironment();
        base.OnFormClosing(e);
    }

    private bool _restored;

    private void RestoreEnvironment()
    {
        // SessionEnding and closing can both call this, so the flag makes it run once.
        if (_restored)
        {
            return;
        }
        _restored = true;

        if (_hookId != IntPtr.Zero)
        {
            _ = UnhookWindowsHookEx(_hookId);
            _hookId = IntPtr.Zero;
        }

        ShowWindow(FindWindow("Shell_TrayWnd", null), SW_SHOW);
        SystemEvents.SessionEnding -= SystemEvents_SessionEnding;

        // Stops the reveal if the form closes before the animation has finished.
        _revealTimer?.Stop();
        _revealTimer?.Dispose();
        _revealTimer = null;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Neither the picture box nor the labels dispose what was assigned to them.
        if (disposing)
        {
            _backgroundBox.Image?.Dispose();
            _countdownLabel.Font.Dispose();
            _companyLabel.Font.Dispose();
        }
    }

    private nint SetHook(LowLevelKeyboardProc proc)
    {
        using var curProcess = System.Diagnostics.Process.GetCurrentProcess();
        using var curModule = curProcess.MainModule!;
        // A thread id of 0 installs the hook for all threads on the desktop, as low-level keyboard
        // hooks require.
        return SetWindowsHookEx(WH_KEYBOARD_LL, proc, GetModuleHandle(curModule.ModuleName), 0);
    }

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        // A negative nCode and key-up messages are passed straight on; only key-down messages are
        // checked.
        if (nCode >= 0 && (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN))
        {
            // lParam points to a structure whose first field is the virtual-key code.
            var vkCode = System.Runtime.InteropServices.Marshal.ReadInt32(lParam);
            var altDown = GetAsyncKeyStateAlt();

            var blocked =
                vkCode == VK_LWIN ||                      // 左 Win キー
                vkCode == VK_RWIN ||                      // 右 Win キー
                (altDown && vkCode == VK_TAB) ||          // Alt+Tab
                (altDown && vkCode == VK_ESCAPE) ||       // Alt+Esc
                (altDown && vkCode == VK_F4) ||           // Alt+F4
                ((ModifierKeys & Keys.Control) != 0 && vkCode == VK_ESCAPE); // Ctrl+Esc

            if (blocked)
            {
                // Returning nonzero without calling CallNextHookEx swallows the key, so neither
                // later hooks nor the system receive it.
                return 1;
            }
        }
        return CallNextHookEx(_hookId, nCode, wParam, lParam);
    }

    private static bool GetAsyncKeyStateAlt()
    {
        const int VK_MENU = 0x12;
        // The high bit 0x8000 is set when the key is down at the moment of the call.
        return (GetAsyncKeyState(VK_MENU) & 0x8000) != 0;
    }

    /// <summary>
    /// Matches the native low-level keyboard callback signature that SetWindowsHookEx expects.
    /// </summary>
    private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);
}
