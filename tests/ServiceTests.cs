/*
 * Tests the version comparison used by the update check and the weekly log files written by
 * LogWriter.
 */
using System.Globalization;
using App.WindowsService;
using IxsaTor;
using Xunit;

public class ServiceTests
{
    /// <summary>
    /// Parts are compared as numbers from the left. A shorter version with the same leading parts
    /// is older, equal versions are not newer, and a non-numeric part gives false.
    /// </summary>
    [Theory]
    [InlineData("1.0.0.4", "1.0.0.5", true)]
    [InlineData("1.2.0.0", "1.1.9.9", false)]
    [InlineData("2.0.1", "2.0.1", false)]
    [InlineData("1.0", "1.0.0.1", true)]
    [InlineData("1.0.0.1", "1.0", false)]
    [InlineData("1.0.0", "1.0.x", false)]
    public void IsNewVersionGreater_compares_numeric_parts(string current, string offered, bool expected)
    {
        Assert.Equal(expected, WindowsBackgroundService.IsNewVersionGreater(current, offered));
    }

    [Fact]
    public void LogWriter_appends_time_stamped_lines_to_the_weeks_file()
    {
        string folder = Path.Combine(Path.GetTempPath(), "logs" + Guid.NewGuid().ToString("N"));
        var log = new LogWriter(folder);
        log.LogWrite("first");
        log.LogWrite("second");
        log.LogUpdateWrite("update");

        // The writer joins the folder and the file name with Windows' separator.
        string week = $"{DateTime.Now.Year}_{DateTime.Now.DayOfYear / 7}.txt";
        string logFile = folder + "\\IxsaTor" + week, updateFile = folder + "\\Update" + week;
        try
        {
            string[] lines = File.ReadAllLines(logFile);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(": first", lines[0]);
            Assert.EndsWith(": second", lines[1]);
            // The text before ": first" must parse as a DateTime in the current culture.
            Assert.True(DateTime.TryParse(lines[0][..lines[0].LastIndexOf(": first")], CultureInfo.CurrentCulture, out _));
            Assert.EndsWith(": update", Assert.Single(File.ReadAllLines(updateFile)));
        }
        finally
        {
            File.Delete(logFile);
            File.Delete(updateFile);
        }
    }
}
