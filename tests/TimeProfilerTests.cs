/*
 * Checks that TimeProfiler counts begin/end pairs only while active, and that logging results to a
 * file returns the written text, then leaves the profiler inactive and cleared.
 */
using System.IO;
using Swift;
using Xunit;

public class TimeProfilerTests
{
    [Fact]
    public void ProfilesToFileAndClears()
    {
        string file = Path.GetTempFileName();
        TimeProfiler.SetActiveFlag(true);
        // Two pairs under one name should merge into one entry with count 2.
        for (int i = 0; i < 2; ++i)
        {
            TimeProfiler.BeginProfile("load");
            TimeProfiler.EndProfile("load");
        }

        string result = TimeProfiler.LogProfileResult(file);

        Assert.Contains("name: load, count: 2,", result);
        Assert.Equal(result, File.ReadAllText(file));
        Assert.False(TimeProfiler.IsActive());
        Assert.DoesNotContain("load", TimeProfiler.LogToConsole());
        File.Delete(file);
    }

    [Fact]
    public void InactiveRecordsNothing()
    {
        // Profiler state is static, so the flag is set here instead of left from the other test.
        TimeProfiler.SetActiveFlag(false);
        TimeProfiler.BeginProfile("idle");
        TimeProfiler.EndProfile("idle");

        Assert.DoesNotContain("idle", TimeProfiler.LogToConsole());
    }
}
