/*
 * Tests the schedule reader: which lines of the schedule file become time windows, and what it
 * returns when there is no file or no image.
 */
namespace ScreenLockTimer.Tests;

public class IniScheduleTests
{
    [Fact]
    public void ParseRangesKeepsWellFormedWindowsAndAMissingFileGivesNone()
    {
        // Of these lines only two survive: one whose two times carry spaces around them, and the
        // last one; a blank line, a bare time, three parts and a part that is not a time are
        // dropped.
        File.WriteAllLines(IniSchedule.IniPath, new[]
        {
            "", " 10:00:00 - 10:10:00 ", "10:00:00", "10:00:00-10:10:00-10:20:00", "noon-13:00:00", "23:59:58-23:59:59",
        });
        Assert.Equal(
            new[] { (new TimeSpan(10, 0, 0), new TimeSpan(10, 10, 0)), (new TimeSpan(23, 59, 58), new TimeSpan(23, 59, 59)) },
            IniSchedule.ParseRanges());

        File.Delete(IniSchedule.IniPath);
        Assert.Empty(IniSchedule.ParseRanges());
    }

    [Fact]
    public void GetRandomImagePathIsNullWithoutImages()
    {
        Assert.Null(IniSchedule.GetRandomImagePath());
    }
}
