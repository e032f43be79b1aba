/*
 * Drives EngagementCalculator.Compute with visit times placed relative to the fixed
 * WebStation.Now. Each case checks what it derives from them: visit total, first-visit flag, days
 * away, milestones and weekly bars, plus the caption chosen from those.
 */
using BridaRia.Core.Engagement;

namespace BridaRia.Core.Tests;

public class EngagementTests
{
    // Tuesday 15 December 2026; its week starts on Monday the 14th.
    private static readonly DateTime Now = WebStation.Now;
    /// <summary>
    /// The milestone list repeats 5, so the level count must treat it as one milestone.
    /// </summary>
    private static readonly EngagementOptions Options = new(AbsenceDays: 10, WeeklyGoal: 2, Milestones: [5, 10, 5]);

    /// <summary>
    /// Midnight of the day that many days back plus a given hour (8 by default), so two visits on
    /// one day differ only by hour.
    /// </summary>
    private static DateTime DaysAgo(int days, int hour = 8) => Now.Date.AddDays(-days).AddHours(hour);

    [Fact]
    public void FirstVisitOfTheDay_CountsDaysOnce_AndARepeatPassEarnsNothingNew()
    {
        // Two visits on one day count once and the future time is dropped. The current pass then
        // adds today, giving 3, and it is the first visit today.
        var first = EngagementCalculator.Compute([DaysAgo(1), DaysAgo(2), DaysAgo(2, 19), Now.AddDays(3)], Now, Options);
        Assert.Equal((3, true, 0), (first.TotalVisits, first.IsFirstVisitToday, first.DaysAway));

        // A visit at 07:00 today makes this pass a repeat. The total stays at five distinct days,
        // nothing is counted as away, and no milestone is given even though 5 is one.
        var repeat = EngagementCalculator.Compute([DaysAgo(0, 7), DaysAgo(20), DaysAgo(30), DaysAgo(31), DaysAgo(32)], Now, Options);
        Assert.Equal((5, false, 0, 0), (repeat.TotalVisits, repeat.IsFirstVisitToday, repeat.DaysAway, repeat.Milestone));
    }

    [Fact]
    public void Absence_CountsFromTheLastVisit_OnlyFromTheThreshold()
    {
        // The last visit was 12 days ago, over the 10-day threshold, so 12 is reported and the
        // older visit is ignored. Nine days is under the threshold, and a threshold of 0 turns the
        // count off.
        Assert.Equal(12, EngagementCalculator.Compute([DaysAgo(12), DaysAgo(40)], Now, Options).DaysAway);
        Assert.Equal(0, EngagementCalculator.Compute([DaysAgo(9)], Now, Options).DaysAway);
        Assert.Equal(0, EngagementCalculator.Compute([DaysAgo(12)], Now, Options with { AbsenceDays = 0 }).DaysAway);
        Assert.False(EngagementCalculator.Compute([], Now, Options).IsComeback);
    }

    [Fact]
    public void Milestones_FallOnTheExactTotal_AndTheLevelCountsDistinctOnesReached()
    {
        // Four past days plus today make 5, the first milestone, at level 1. Nine plus today make
        // 10, at level 2, with the repeated 5 counted once. Six days hit no milestone.
        var fifth = EngagementCalculator.Compute(Enumerable.Range(1, 4).Select(d => DaysAgo(d)), Now, Options);
        Assert.Equal((5, 1), (fifth.Milestone, fifth.MilestoneLevel));
        var tenth = EngagementCalculator.Compute(Enumerable.Range(1, 9).Select(d => DaysAgo(d)), Now, Options);
        Assert.Equal((10, 2), (tenth.Milestone, tenth.MilestoneLevel));
        Assert.False(EngagementCalculator.Compute(Enumerable.Range(1, 5).Select(d => DaysAgo(d)), Now, Options).HasMilestone);
    }

    [Fact]
    public void WeeklyBars_RunMondayToSunday_AndTodayCountsInTheLast()
    {
        var engagement = EngagementCalculator.Compute(
            [DaysAgo(1), DaysAgo(7), DaysAgo(8), DaysAgo(9), DaysAgo(43)], Now, Options);

        // Six bars, oldest first. The last bar is this week from Monday: yesterday plus today
        // gives 2. Seven and eight days back fill last week, nine days back is the Sunday before
        // that, and 43 days back falls outside all six.
        Assert.Equal(new[] { 0, 0, 0, 1, 2, 2 }, engagement.Weeks);
        // This week's 2 meets the goal of 2, so the caption is the goal text.
        Assert.True(engagement.GoalReached);
        Assert.Equal("¡META DE LA SEMANA CUMPLIDA!", EngagementTexts.ChartCaption(engagement));
    }
}
