using static BravoVel.Desktop.Core.SetupFlow;

namespace BravoVel.Desktop.Tests;

public class SetupFlowTests
{
    /// <summary>
    /// All eight flags are false, so only the chosen audience shapes the path.
    /// </summary>
    private static Context Picked(Audience audience) => new(audience, false, false, false, false, false, false, false, false);

    /// <summary>
    /// Expected step ids, comma-joined. When policy already settles the audience, the audience step
    /// and its follow-up are left out.
    /// </summary>
    public static TheoryData<string, string> Paths => new()
    {
        { "personal", "welcome,startup,apps,audience,protection,extras,browser,phone,look,done" },
        { "work", "welcome,startup,apps,audience,company,industry,protection,devices,extras,browser,phone,look,done" },
        { "work under a company", "welcome,startup,apps,industry,protection,devices,extras,browser,phone,look,done" },
        { "family", "welcome,startup,apps,audience,family,protection,extras,browser,phone,look,done" },
        { "family set by policy", "welcome,startup,apps,protection,extras,browser,phone,look,done" },
    };

    [Theory]
    [MemberData(nameof(Paths))]
    public void Each_audience_walks_its_steps_and_back(string path, string expected)
    {
        var c = path switch
        {
            "personal" => Picked(Audience.Personal),
            "work" => Picked(Audience.Work),
            "family" => Picked(Audience.Family),
            "work under a company" => Context.From(AdminPolicy.FromValues(), true, false, null),
            // The age band wins over the saved "work" answer.
            _ => Context.From(AdminPolicy.FromValues(ageProtection: "13-15"), false, false, "work"),
        };
        var steps = Steps(c);
        Assert.Equal(expected, string.Join(",", steps.Select(Id)));

        // Walking Next from Welcome visits the same steps; Previous walks them back; Progress counts them.
        var walked = new List<Step>();
        // Next returns null after the last step, which ends the walk.
        for (Step? s = Step.Welcome; s is { } step; s = Next(step, c)) walked.Add(step);
        Assert.Equal(steps, walked);
        for (var i = 0; i < steps.Count; i++)
        {
            // The first step has no Previous; every other step's Previous is the step before it in
            // the list.
            Assert.Equal(i == 0 ? null : (Step?)steps[i - 1], Previous(steps[i], c));
            // Progress is 1-based: (position, total), e.g. the third of ten steps gives (3, 10).
            Assert.Equal((i + 1, steps.Count), Progress(steps[i], c));
        }
    }

    [Fact]
    public void Resume_and_auto_start_follow_the_saved_step()
    {
        var personal = Picked(Audience.Personal);
        var work = Picked(Audience.Work);
        // Severity set by the company removes the protection step, so a saved "protection" resumes
        // at devices.
        var severityByCompany = work with { SeverityManaged = true };
        Assert.Equal(Step.Industry, Resume("industry", work));
        // A saved step that no longer applies falls forward to the next one that does.
        Assert.Equal(Step.Protection, Resume("industry", personal));
        Assert.Equal(Step.Devices, Resume("protection", severityByCompany));
        Assert.Equal(Step.Welcome, Resume(null, work));
        Assert.Equal(Step.Welcome, Resume("nope", work));

        Assert.True(ShouldAutoStart(false, null, false));     // first run
        Assert.True(ShouldAutoStart(false, "apps", true));    // closed half-way
        Assert.False(ShouldAutoStart(false, null, true));     // an existing install that never saved a step
        Assert.False(ShouldAutoStart(true, "apps", true));    // finished
    }

    [Fact]
    public void Protection_levels_round_trip_through_severities()
    {
        foreach (var level in Enum.GetValues<ProtectionLevel>())
            Assert.Equal(level, ProtectionLevels.FromSeverity(ProtectionLevels.Severity(level)));
        // Severities follow the enum's declaration order.
        Assert.Equal(["high", "medium", "low"], Enum.GetValues<ProtectionLevel>().Select(ProtectionLevels.Severity));
        // A severity with no level of its own maps to Relaxed; null maps to Balanced.
        Assert.Equal(ProtectionLevel.Relaxed, ProtectionLevels.FromSeverity("critical"));
        Assert.Equal(ProtectionLevel.Balanced, ProtectionLevels.FromSeverity(null));
    }

    [Fact]
    public void Industries_set_level_packs_and_always_mask_and_report_the_changes()
    {
        var packs = RuleSet.LoadDefault().PackIds;
        // Every pack an industry names must exist in the default rule set.
        Assert.All(Industry.All.SelectMany(i => i.Packs), p => Assert.Contains(p, packs));

        var healthcare = new AppSettings { MinSeverity = "medium" };
        var changed = Industry.Of("healthcare")!.ApplyTo(healthcare, packs);
        Assert.Equal("low", healthcare.MinSeverity);
        Assert.True(healthcare.IsPackEnabled("healthcare") && healthcare.IsPackEnabled("core"));
        Assert.False(healthcare.IsPackEnabled("web3") || healthcare.AlwaysMask);
        // Only settings that actually changed are reported, Packs before MinSeverity. AlwaysMask
        // stays false, so it is absent.
        Assert.Equal(["Packs", "MinSeverity"], changed);

        var government = new AppSettings();
        Assert.Contains("AlwaysMask", Industry.Of("government")!.ApplyTo(government, packs));
        Assert.True(government.AlwaysMask);

        var other = new AppSettings { MinSeverity = "low" };
        // Packs are not reported: a new AppSettings already has every pack enabled.
        Assert.Equal(["MinSeverity"], Industry.Of("other")!.ApplyTo(other, packs));
        Assert.Equal("medium", other.MinSeverity);
        Assert.All(packs, p => Assert.True(other.IsPackEnabled(p)));
    }
}
