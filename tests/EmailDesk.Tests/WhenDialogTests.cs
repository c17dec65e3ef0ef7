/*
 * Checks that WhenDialog.Parse reads day words and clock times, with or without "at" and spaces,
 * and that it gives null for text it can't read.
 */
namespace EmailDesk.Tests;

public class WhenDialogTests
{
    [Fact]
    public void ParsesDaysAndTimesAndRefusesNonsense()
    {
        Assert.Equal(DateTime.Today.AddDays(1).AddHours(9), WhenDialog.Parse("tomorrow 9am"));
        Assert.Equal(DateTime.Today.AddDays(1).AddHours(9), WhenDialog.Parse("tomorrow at 9 am"));
        // A day with no time given defaults to 8:00.
        Assert.Equal(DateTime.Today.AddDays(1).AddHours(8), WhenDialog.Parse("tomorrow"));
        var monday = WhenDialog.Parse("monday 8:30 pm")!.Value;
        Assert.Equal((DayOfWeek.Monday, 20, 30), (monday.DayOfWeek, monday.Hour, monday.Minute));
        // A weekday name gives the next such day that is still in the future.
        Assert.True(monday > DateTime.Now);
        Assert.Null(WhenDialog.Parse("whenever"));
        Assert.Null(WhenDialog.Parse(""));
    }
}
