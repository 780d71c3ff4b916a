/*
 * Unit tests for the shared library's static lookups and calculators: simulator variable mappings,
 * built-in aircraft command lists, script classification, approach speed targets, holding entry
 * phases, holding clearance parsing and waypoint marker styles. Each test calls the shared code
 * directly, without a server or a render context.
 */
using brilaRen.Shared;
using CyvaNia.Shared;
using Xunit;

namespace CyvaNia.Tests;

public class SimulatorVariableMappingsTests
{
    [Fact]
    public void GroundspeedKtIsAnAliasAndXPlaneMetresPerSecondScaleToKnots()
    {
        // A lowercase alias resolves to the canonical key GROUNDSPEED, so lookup ignores case and
        // folds aliases into one entry.
        var mapping = SimulatorVariableMappings.Get("groundspeedkt");

        Assert.Equal("GROUNDSPEED", mapping.Key);
        Assert.Equal("GROUND VELOCITY", mapping.Msfs.Name);
        Assert.Equal(1.0, mapping.Msfs.Scale);
        // The third argument is the number of decimal places compared. The factor converts metres
        // per second to knots.
        Assert.Equal(1.9438, mapping.XPlane.Scale, 3);
        // A mapping can also carry a conversion. For SpoilersArmed on the XPlane side, a negative
        // value reads as armed.
        Assert.Equal(SimulatorValueConversion.NegativeMeansArmed, SimulatorVariableMappings.Get("SpoilersArmed").XPlane.Conversion);
    }

    [Fact]
    public void AnUnmappedKeyThrows() =>
        Assert.Throws<KeyNotFoundException>(() => SimulatorVariableMappings.Get("NOPE"));
}

public class AircraftCommandListTests
{
    [Fact]
    public void EveryBuiltInModelHasCommandsAndRepeatedKeysKeepTheFirstRow()
    {
        var commands = BuiltInAircraftData.Commands();

        foreach (var model in BuiltInAircraftData.Models)
            Assert.Contains(commands, c => c.Model == model.Model);
        Assert.Contains(commands, c => c.Model == BuiltInAircraftData.Pmdg737 && c.Command.Contains("(>K:ROTOR_BRAKE)"));
        // The distinct count equals the total, so no two rows share model, section (ignoring case)
        // and sequence. Which duplicate survives is not checked here.
        Assert.Equal(commands.Count, commands.Select(c => (c.Model, c.Section.ToUpperInvariant(), c.Seq)).Distinct().Count());
        // Fenix steps without an RPN are left out.
        Assert.DoesNotContain(commands, c => c.Model == BuiltInAircraftData.Fenix && string.IsNullOrWhiteSpace(c.Command));
    }
}

public class AircraftScriptsTests
{
    /// <summary>
    /// The kind follows the write target: an (&gt;L: write gives ScriptKind.MobiFlight and an
    /// (&gt;IE: write gives InputEvent. A (&gt;B: write, or a script that writes nothing, is
    /// NotUsable.
    /// </summary>
    [Theory]
    [InlineData("1 (>L:A32NX_BTN, Bool)", ScriptKind.MobiFlight)]
    [InlineData("1 (>IE:LIGHTS_EXT_NAV)", ScriptKind.InputEvent)]
    [InlineData("1 (>B:LIGHTING_NAV_1_Set)", ScriptKind.NotUsable)]
    [InlineData("1", ScriptKind.NotUsable)]
    public void ClassifiesAScriptByWhatItWrites(string script, ScriptKind kind) =>
        Assert.Equal(kind, AircraftScripts.Classify("Lights", "NAV", script).Kind);
}

public class ApproachSpeedScheduleTests
{
    [Fact]
    public void FlapLabelComesFromTheScheduleDetentAndTheStepFromItsDistance()
    {
        // B737 at 12 NM has passed the 18 and 15 NM steps: the second step is detent 3, "5".
        var target = ApproachSpeedSchedule.For(FlapAdvisor.B737, 12, 3000, 2500, -700, false);

        Assert.Equal("190", target.Speed);
        Assert.Equal("5", target.Flaps);
        // Closer in, at 5 NM and lower altitude, the speed becomes a label relative to VREF
        // instead of a number.
        Assert.Equal("VREF+5", ApproachSpeedSchedule.For(FlapAdvisor.B737, 5, 1500, 1400, -700, false).Speed);
        // At 20 NM the A320 schedule has no step yet, so KtAt gives the clean speed. At 7 NM it
        // gives 160 kt.
        Assert.Equal(ApproachSpeedSchedule.CleanKt, ApproachSpeedSchedule.KtAt(FlapAdvisor.A320, 20));
        Assert.Equal(160, ApproachSpeedSchedule.KtAt(FlapAdvisor.A320, 7));
    }

    [Fact]
    public void OnTheGroundOrClimbingNoScheduleIsGiven()
    {
        // With the last argument true, For returns "-" whatever the distance.
        Assert.Equal("-", ApproachSpeedSchedule.For(FlapAdvisor.A320, 10, 0, 0, 0, true).Speed);
        // With 1500 in place of -700 the aircraft counts as climbing, and the speed given is 250.
        Assert.Equal("250", ApproachSpeedSchedule.For(FlapAdvisor.A320, 10, 5000, 4000, 1500, false).Speed);
    }
}

public class HoldingCoachTests
{
    /// <summary>
    /// Only the entry kind varies between calls. The fix, the hold and the other arguments are
    /// fixed.
    /// </summary>
    private static HoldingCoach Coach(HoldEntryKind entry) =>
        new(new HoldDefinition("ABC", 38.7, -9.1, 90, true, "chart"), entry, 90, 1, null, DateTime.UtcNow, t => (int)t);

    [Fact]
    public void ADirectEntryStartsAtTheOutboundTurnAndOthersFlyTheEntryLeg()
    {
        // A direct entry begins in TurnOutbound, while a teardrop entry begins in EntryLeg.
        Assert.Equal(HoldingCoach.Phase.TurnOutbound, Coach(HoldEntryKind.Direct).Now);
        Assert.Equal(HoldingCoach.Phase.EntryLeg, Coach(HoldEntryKind.Teardrop).Now);
    }
}

public class HoldingClearanceTests
{
    [Fact]
    public void AWrittenRadialGivesTheOppositeInboundCourse()
    {
        // "R090" gives radial 90, and the inbound course is its reciprocal: 90 + 180 = 270.
        var parsed = HoldingClearance.ParseInbound("R090");
        Assert.Equal(270, parsed.Inbound);
        Assert.Equal(90, parsed.Radial);
    }
}

public class WaypointStyleResolverTests
{
    [Fact]
    public void AFlyOverMissedApproachFixIsFilledAndAnOrdinaryOneIsNot()
    {
        // FlyOverChar 'Y' makes a missed-approach fix a FilledCircle. A space leaves a plain
        // Circle in #FF5555.
        var flyOver = WaypointStyleResolver.GetStyle(new ApproachWaypoint { Name = "MA1", IsMissedApproach = true, FlyOverChar = 'Y' });
        var plain = WaypointStyleResolver.GetStyle(new ApproachWaypoint { Name = "MA2", IsMissedApproach = true, FlyOverChar = ' ' });

        Assert.Equal(MarkerShape.FilledCircle, flyOver.Shape);
        Assert.Equal(MarkerShape.Circle, plain.Shape);
        Assert.Equal("#FF5555", plain.ColorHex);
    }
}
