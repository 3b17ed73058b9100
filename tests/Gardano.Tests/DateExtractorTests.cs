using Gardano.Tools;

namespace Gardano.Tests;

public class DateExtractorTests
{
    /// <summary>Tuesday 10 March 2026, 10:07.</summary>
    private static readonly DateTime Now = new(2026, 3, 10, 10, 7, 0);

    [Fact]
    public void Extract_ReadsRelativeDaysWeekdaysAndTimes()
    {
        var zh = DateExtractor.Extract("明天下午3点开会", Now)!;
        Assert.Equal(new DateTime(2026, 3, 11, 15, 0, 0), zh.Due);
        Assert.Equal(("明天下午3点开会", "明天 下午3点"), (zh.Text, zh.Matched));
        Assert.False(zh.AllDay || zh.Past);
        Assert.Null(zh.Repeat);

        // "next" is the weekday of the following Monday-first week.
        var en = DateExtractor.Extract("dentist next friday at 4:30pm", Now)!;
        Assert.Equal(new DateTime(2026, 3, 20, 16, 30, 0), en.Due);
        Assert.Equal("next friday at 4:30pm", en.Matched);
        Assert.False(en.AllDay);
        // An h:mm clock keeps its am/pm suffix or the period word before it.
        Assert.Equal(new DateTime(2026, 3, 10, 15, 30, 0), DateExtractor.Extract("call mom 3:30 pm", Now)!.Due);
        Assert.Equal(new DateTime(2026, 3, 11, 15, 30, 0), DateExtractor.Extract("明天下午3:30开会", Now)!.Due);

        // A day without a time takes the caller's default hour, or, today, the next 5-minute mark.
        var noTime = DateExtractor.Extract("后天 交房租", Now, defaultHour: 7)!;
        Assert.Equal((new DateTime(2026, 3, 12, 7, 0, 0), true), (noTime.Due, noTime.AllDay));
        Assert.Equal(new DateTime(2026, 3, 10, 10, 10, 0), DateExtractor.Extract("今天 买菜", Now)!.Due);
    }

    [Fact]
    public void Extract_ReadsRepeatsAndFlagsPastDates()
    {
        // Tuesday 08:00 has already gone today, so the first occurrence is next Tuesday.
        var weekly = DateExtractor.Extract("每周二早上8点跑步", Now)!;
        Assert.Equal(new DateTime(2026, 3, 17, 8, 0, 0), weekly.Due);
        Assert.Equal(RepeatKind.Weekly, weekly.Repeat!.Kind);
        Assert.Equal([DayOfWeek.Tuesday], weekly.Repeat.Weekdays!);

        var every = DateExtractor.Extract("water the plants every 2 days", Now)!;
        Assert.Equal((RepeatKind.Daily, 2), (every.Repeat!.Kind, every.Repeat.Interval));
        var daily = DateExtractor.Extract("stretch every day", Now)!;
        Assert.Equal((RepeatKind.Daily, 1), (daily.Repeat!.Kind, daily.Repeat.Interval));

        var past = DateExtractor.Extract("2025-12-01 交报告", Now)!;
        Assert.True(past.Past);
        Assert.Equal(new DateTime(2025, 12, 1, 9, 0, 0), past.Due);
        Assert.Null(past.Repeat);
    }

    [Fact]
    public void Extract_ReadsABareClockAfterTonightAsEvening()
    {
        // 今晚/明晚 say the evening: 8点 after them is 20:00, not 08:00 (already gone today).
        Assert.Equal(new DateTime(2026, 3, 10, 20, 0, 0), DateExtractor.Extract("今晚8点看电影", Now)!.Due);
        Assert.Equal(new DateTime(2026, 3, 11, 20, 30, 0), DateExtractor.Extract("明晚8点半聚餐", Now)!.Due);
        Assert.Equal(new DateTime(2026, 3, 11, 7, 0, 0), DateExtractor.Extract("明早7点跑步", Now)!.Due);
    }

    [Theory]
    [InlineData("明天8点")]                                 // only a date and a time
    [InlineData("https://example.com/2026-03-11 明天开会")] // a link
    [InlineData(@"C:\logs\2026-03-11.txt")]                 // a path
    [InlineData("随便写点什么东西")]                           // no date at all
    [InlineData("上午9点开会")]                               // a time already gone today
    public void Extract_ReturnsNullWhenThereIsNoScheduleToMake(string text)
        => Assert.Null(DateExtractor.Extract(text, Now));
}
