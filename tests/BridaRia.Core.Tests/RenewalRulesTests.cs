/*
 * Runs whole passes through AccessOrchestrator, built by hand or by WebStation, and checks how
 * expiry reaches the result: grace from the extension, an urgent tone near expiry, and the text
 * for a used-up session package. The first case also passes the result to RenewalVoiceScript.
 */
using BridaRia.Core.Config;
using BridaRia.Core.Data;
using BridaRia.Core.Domain;
using BridaRia.Core.Engagement;
using BridaRia.Core.Logging;
using BridaRia.Core.Rules;
using BridaRia.Core.Services;
using BridaRia.Core.Voice;

namespace BridaRia.Core.Tests;

/// <summary>Expiry and renewal: the extension's grace, the red days, a used-up session package.</summary>
public class RenewalRulesTests
{
    [Fact]
    public void ExpiredMemberCoveredByTheExtension_GetsGracePeriodAndTheExpiredVoiceLine()
    {
        // This extension lets a member who expired three days ago in on the grace basis, unlike
        // the (0, 0) extension in the validator tests.
        var repo = new RuleRepository { Extension = new MembershipExtension(0, 5) };
        var clock = new FixedClock(WebStation.Now);
        var settings = new AccessSettings();
        // The validator shares the repository, settings and clock given to the orchestrator, so
        // both read the same answers and the same time.
        var orchestrator = new AccessOrchestrator(repo, new AccessValidator(repo, settings, clock),
            new Devices.NullRelayController(), [], settings, clock, NullLog.Instance);
        var member = new Member(1, 1, 0, false, "Ana Ruiz", "S1", WebStation.Now.Date.AddDays(-3));

        var result = orchestrator.Process(member);

        Assert.True(result.IsGranted);
        Assert.Equal(AccessBasis.GracePeriod, result.Decision.Basis);
        Assert.True(RenewalVoiceScript.Applies(result));
        Assert.Equal("Ana, tu membresía está vencida. Pasa a recepción a renovarla.",
            new RenewalVoiceScript(new SpokenNames(), _ => 0).For(result));
    }

    [Fact]
    public void ResultWithinRedDaysBefore_IsUrgentAndShowsRenewal()
    {
        using var station = new WebStation();
        // Expires tomorrow, which is inside RedDaysBefore = 2, so the granted pass gets the urgent
        // tone and the renewal highlight.
        var member = station.Add(WebStation.Member(1, WebStation.Now.Date.AddDays(1)));

        var result = station.Orchestrator(new AccessSettings { RedDaysBefore = 2 }).Process(member);

        Assert.Equal(AccessTone.Urgent, result.Tone);
        Assert.Equal(AccessHighlight.Renewal, AccessHighlights.For(result));
    }

    [Fact]
    public void ExpiredLocalMemberWithAUsedUpSessionPackage_IsToldNoActiveSessions()
    {
        using var station = new WebStation();
        var expired = WebStation.Now.Date.AddDays(-1);
        // sessions: 0 gives this member a session package with nothing left. The other member has
        // no package, so only that one gets the plain expiry text.
        var used = station.Add(WebStation.Member(1, expired, sessions: 0));
        var plain = station.Add(WebStation.Member(2, expired));
        var orchestrator = station.Orchestrator(new AccessSettings());

        Assert.Equal("SOCIO NO TIENE SESIONES ACTIVAS", orchestrator.Process(used).Message);
        Assert.StartsWith("SOCIO VENCIO", orchestrator.Process(plain).Message);
    }
}
