using System;
using System.Collections.Generic;
using System.Linq;

namespace brilaRen.Shared.ApproachMonitoring;

/// <summary>Latest data sampled from the RNAV feeders of the active flight.</summary>
public sealed class RnpTelemetry
{
    /// <summary>Required Navigation Performance of the active leg, NM (null = not received).</summary>
    public double? RnpValueNm { get; set; }
    /// <summary>Path deviation with its actual sign convention, NM (too-far-left is negative).</summary>
    public double? CrossTrackErrorNm { get; set; }
    /// <summary>Estimated position uncertainty, NM.</summary>
    public double? AnpNm { get; set; }
    /// <summary>CDI/navigation validity flag (null = not received).</summary>
    public bool? NavigationValid { get; set; }
    /// <summary>FMS/integrity monitoring availability (null = not received).</summary>
    public bool? IntegrityAvailable { get; set; }
    /// <summary>Whether the aircraft already passed the Final Approach Fix inbound.</summary>
    public bool HasPassedFaf { get; set; }
    /// <summary>Whether the runway environment is being seen by the crew.</summary>
    public bool RunwayInSight { get; set; }
    /// <summary>Segment of the procedure being flown (affects the RNP floor).</summary>
    public RnpSegmentType Segment { get; set; } = RnpSegmentType.FinalApproach;
    /// <summary>Whether an RNAV/GPS vertical path is being flown (selects VNAV alerts).</summary>
    public bool HasVerticalGuidance { get; set; }
    /// <summary>Path deviation from the VNAV surface, feet (null = not received).</summary>
    public double? VerticalDeviationFt { get; set; }
}

/// <summary>Per-cycle RNAV monitoring output.</summary>
public sealed class RnpMonitoringResult
{
    public List<ApproachAlert> Alerts { get; } = new();
    /// <summary>
    /// Level relies on the enum order Normal &lt; Caution &lt; Warning &lt; GoAround.
    /// </summary>
    public ApproachAlertLevel Level => Alerts.Count == 0
        ? ApproachAlertLevel.Normal
        : Alerts.Max(a => a.Level);
    /// <summary>Active RNP value, NM.</summary>
    public double RnpNm { get; set; }
    /// <summary>Lateral limit (RNP/2), NM.</summary>
    public double LateralLimitNm { get; set; }
    /// <summary>Flight technical error = |cross-track|, NM.</summary>
    public double? FteNm { get; set; }
    /// <summary>Total system error estimate = sqrt(FTE^2 + ANP^2), NM.</summary>
    public double? TseEstimateNm { get; set; }
}

/// <summary>
/// Per-cycle RNAV monitor. RNAV is defined by NAVIGATION PERFORMANCE: the spec
/// requires the pilot to be informed when it cannot be met.
/// </summary>
public sealed class RnpPerformanceMonitor
{
    public const double VnavHighFt = 100;
    public const double VnavLowFt = -50;

    /// <summary>Evaluates one RNAV monitoring cycle and returns the active alerts.</summary>
    public RnpMonitoringResult Evaluate(RnpTelemetry t)
    {
        var r = new RnpMonitoringResult();

        // Without a received RNP the final approach uses 0.30 NM and every other segment 1.0 NM.
        r.RnpNm = t.RnpValueNm ?? (t.Segment == RnpSegmentType.FinalApproach ? 0.30 : 1.0);
        r.LateralLimitNm = r.RnpNm / 2;

        // Only the first failing condition is reported, in this priority order, and only explicit
        // false flags count.
        string? unable = null;
        if (t.NavigationValid == false) unable = "navigation display flagged invalid";
        else if (t.IntegrityAvailable == false) unable = "integrity alerting lost";
        else if (t.AnpNm > r.RnpNm)
        {
            double anp = t.AnpNm!.Value;
            unable = $"ANP {anp:0.00} NM above RNP {r.RnpNm:0.00}";
        }
        if (unable != null)
        {
            if (!t.HasPassedFaf)
                r.Alerts.Add(new ApproachAlert("UNABLE_RNP", ApproachAlertLevel.GoAround,
                    "UNABLE RNP (" + unable + "): discontinue the approach before the FAF"));
            else if (!t.RunwayInSight)
                r.Alerts.Add(new ApproachAlert("UNABLE_RNP", ApproachAlertLevel.GoAround,
                    "UNABLE RNP (" + unable + ") after the FAF without the runway in sight"));
            else
                r.Alerts.Add(new ApproachAlert("UNABLE_RNP", ApproachAlertLevel.Caution,
                    "UNABLE RNP (" + unable + "): runway in sight, continue visually"));
        }

        // Lateral alerts need a received cross-track; beyond the full RNP is go-around, beyond
        // half is warning, e.g. RNP 0.30 warns above 0.15 NM.
        if (t.CrossTrackErrorNm is { } xte)
        {
            double fte = Math.Abs(xte);
            r.FteNm = fte;
            if (t.AnpNm is { } anp) r.TseEstimateNm = Math.Sqrt(fte * fte + anp * anp);

            string side = xte > 0 ? "right" : "left";
            if (fte > r.RnpNm)
            {
                r.Alerts.Add(new ApproachAlert("RNP_XTK_LIMIT", ApproachAlertLevel.GoAround,
                    $"{fte:0.00} NM {side} of the path, beyond RNP {r.RnpNm:0.00}"));
            }
            else if (fte > r.LateralLimitNm)
            {
                r.Alerts.Add(new ApproachAlert("RNP_XTK", ApproachAlertLevel.Warning,
                    $"{fte:0.00} NM {side} of the path (max {r.LateralLimitNm:0.00}, half the RNP)"));
            }
        }

        // The band is asymmetric: above +100 ft or below -50 ft; before the FAF it is only a
        // caution.
        if (t.HasVerticalGuidance && t.VerticalDeviationFt is { } e &&
            (e > VnavHighFt || e < VnavLowFt))
        {
            r.Alerts.Add(new ApproachAlert("VNAV_DEVIATION",
                t.HasPassedFaf ? ApproachAlertLevel.GoAround : ApproachAlertLevel.Caution,
                $"Vertical deviation {e:+0;-0} ft (limits +{VnavHighFt:0} / {VnavLowFt:0} ft)"));
        }

        return r;
    }
}
