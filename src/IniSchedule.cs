/*
 * Reads the schedule file and the background image list from the application folder every time it
 * is called, with no caching, so callers always see the file's current contents. The tray form's
 * periodic check and the overlay's end-time lookup both call ParseRanges, so they agree on the
 * same windows as long as the file doesn't change between the two calls.
 */
using System.Linq;

namespace ScreenLockTimer;

// iniTimer.txt を読んでスケジュールを取り出し、起動中の常駐フォームと
// 表示時の OverlayForm の双方から使えるように共有する。
internal static class IniSchedule
{
    public static readonly string IniPath = Path.Combine(AppContext.BaseDirectory, "iniTimer.txt");
    private static readonly string[] ImageFileNames = { "main1.png", "main2.png", "main3.png", "main4.png", "main5.png" };
    private static readonly Random Rng = new Random();

    // バックグラウンドに表示する背景画像をランダム選択する。存在する画像が無ければ null。
    public static string? GetRandomImagePath()
    {
        // Only files that exist at call time are candidates; e.g. if only main2.png and main5.png
        // exist, each has a one-in-two chance.
        var existing = ImageFileNames
            .Select(f => Path.Combine(AppContext.BaseDirectory, f))
            .Where(File.Exists)
            .ToArray();
        if (existing.Length == 0)
        {
            return null;
        }
        return existing[Rng.Next(existing.Length)];
    }

    // 1行ごとに "HH:mm:ss" 形式の開始-終了をパースする
    public static List<(TimeSpan Start, TimeSpan End)> ParseRanges()
    {
        var result = new List<(TimeSpan, TimeSpan)>();
        try
        {
            // A missing or unreadable file throws an IOException, which leaves the list empty, so
            // no window ever triggers.
            foreach (var line in File.ReadAllLines(IniPath))
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0)
                {
                    continue;
                }
                // Lines that don't split into exactly two parts, or whose halves fail TimeSpan
                // parsing, are skipped; e.g. "10:00:00-10:10:00" gives Start 10:00 and End 10:10.
                var parts = trimmed.Split('-');
                if (parts.Length == 2 &&
                    TimeSpan.TryParse(parts[0].Trim(), out var start) &&
                    TimeSpan.TryParse(parts[1].Trim(), out var end))
                {
                    result.Add((start, end));
                }
            }
        }
        catch (IOException)
        {
        }
        return result;
    }
}
