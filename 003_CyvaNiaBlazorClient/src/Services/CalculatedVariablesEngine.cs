using System.Net.Http.Json;
using MudBlazor;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Models;

namespace CyvaNiaBlazorClient.Services;

/// <summary>
/// Named live values computed client-side from the sim's update stream, usable as warning condition operands.
/// </summary>
public sealed class CalculatedVariablesEngine
{
    public RestrictionCheck Restrictions { get; } = new();

    /// <summary>Restrictions passed since the last call to TakePassedRestrictions.</summary>
    readonly List<RestrictionCheck.Passed> _passed = new();
    public List<RestrictionCheck.Passed> TakePassedRestrictions()
    {
        var taken = _passed.ToList();
        _passed.Clear();
        return taken;
    }

    int _prevGearHandle = -1;
    DateTime _gearDownAt = DateTime.MinValue;

    /// <summary>The loaded flight plan; null without one.</summary>
    public SimBriefOfp? Ofp { get; set; }

    /// <summary>Flap speed table of the aircraft; null when unknown.</summary>
    public brilaRen.Shared.FlapAdvisor.Model? FlapModel { get; set; }

    /// <summary>Gear operating speed limit for the current flight.</summary>
    public double? VloKt { get; set; }

    // Fuel at the destination, fed the live distance to the airport.
    readonly FuelAtDestination _fuelDest = new();
    DateTime _fuelDestLoggedAt = DateTime.MinValue;

    // Plan-relative weight diffs (positive = heavier than planned).
    double? _towDiff;
    double? _ldwDiff;
    double? _reserveDiff;
    double? _fuelArrDiff;
    DateTime _tdgUntil = DateTime.MinValue;
    double _lastGroundWeight;

    bool _prevOnGround = true;
    DateTime _airborneSince = DateTime.MinValue;
    DateTime _lastTouchdownAt = DateTime.MinValue;
    const double GearTransitSeconds = 15;

    // Touchdown bookkeeping:
    // - Bounces are contacts shortly after the previous one; a touchdown needs a real flight before it.
    const double RealFlightAirborneSeconds = 10;
    const double BounceWindowSeconds = 60;
    const double NewFlightGapSeconds = 60;
    // - Speeds come from the last airborne sample; G is sampled for two seconds after the contact.
    bool _hasPrevious;
    double _lastAirVs, _lastAirGs, _lastAirIas;
    int _touchdowns, _bounces;
    double _tdGs, _tdVs, _tdIas, _tdg, _tdgSampled;
    // - The simulator's own peak-G reading at the contact and at the last sample; a rise after the
    //   contact counts towards the touchdown G.
    double _maxGAtContact;
    double _lastMaxG;

    // - The landing summary and the simulator's latched touchdown rate.
    bool _landingSummaryArmed;
    bool _landingSummaryDue;
    double _tdFpm;
    double _preLatched;
    double _lastLatched;

    // - The touchdown point, reported back through SetTouchdownPoint, and the autobrake setting at the contact.
    double? _tdDist, _tdDistPct;
    double? _tdAutobrake;
    public (double Lat, double Lon, double Heading)? PendingTouchdown { get; private set; }

    public (double Lat, double Lon, double Heading)? TakePendingTouchdown()
    {
        var pending = PendingTouchdown;
        PendingTouchdown = null;
        return pending;
    }

    /// <summary>The summary line of the last landing once its sampling window has closed; null otherwise.</summary>
    public string? TakeLandingSummary()
    {
        if (!_landingSummaryDue) return null;
        _landingSummaryDue = false;
        // Prefers the simulator's latched rate; without one, the magnitude of the last airborne
        // vertical speed stands in.
        double fpm = _tdFpm > 0 ? _tdFpm : Math.Abs(_tdVs);
        return $"[Landing] {fpm:0} fpm ({(_tdFpm > 0 ? "simulator" : "VS before the contact")}), VS before the contact {_tdVs:0} fpm, " +
               $"G {_tdg:0.00} (samples {_tdgSampled:0.00}, simulator peak {(_lastMaxG > _maxGAtContact + 0.01 ? _lastMaxG.ToString("0.00") : "unchanged")}), " +
               $"bounces {_bounces}, grade {Grade(fpm, _tdg)}";
    }

    /// <summary>Landing grade from sink rate and peak G, 0 (best) to 3 (worst).</summary>
    public static int Grade(double sinkFpm, double peakG)
    {
        // The worse of the two bands sets the grade; for example 400 fpm with 1.2 G is 2, 250 fpm
        // with 1.7 G is also 2.
        int sink = sinkFpm >= 600 ? 3 : sinkFpm >= 360 ? 2 : sinkFpm >= 180 ? 1 : 0;
        int load = peakG >= 2.0 ? 3 : peakG >= 1.6 ? 2 : peakG >= 1.3 ? 1 : 0;
        return Math.Max(sink, load);
    }

    /// <summary>Sets the touchdown distance from the threshold and its share of the runway length.</summary>
    public void SetTouchdownPoint(double metresFromThreshold, double runwayLengthM)
    {
        _tdDist = Math.Round(metresFromThreshold);
        // A zero or negative runway length leaves the share unknown; for example 450 m on a 3000 m
        // runway is 15.0.
        _tdDistPct = runwayLengthM > 0 ? Math.Round(metresFromThreshold / runwayLengthM * 100, 1) : null;
        SetOrRemove("TDDIST", _tdDist);
        SetOrRemove("TDDISTPCT", _tdDistPct);
    }

    readonly Dictionary<string, double> _values = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The live values; a key is absent where its value isn't available.</summary>
    public IReadOnlyDictionary<string, double> Values => _values;

    /// <summary>Keys the engine may publish.</summary>
    public static readonly string[] Keys =
    {
        "TAILWIND", "CROSSWIND",
        "TOUCHDOWNS", "BOUNCES", "TDGS", "TDVS", "TDIAS", "TDG", "TDFPM", "LANDINGGRADE", "OVERWEIGHT", "TDDIST", "TDDISTPCT", "AUTOBRAKE", "TDAUTOBRAKE",
        "OFP_TOW_DIFF", "OFP_LDW_DIFF", "OFP_RESERVE_DIFF", "OFP_FUEL_ARR_DIFF", "OFP_CRUISE_DIFF",
        "FUEL_DEST_MIN", "FUEL_IMBALANCE_PCT", "FUELFLOW_PPH",
        // speed margins: limit - IAS, positive = margin
        "VFE_MARGIN", "VLO_MARGIN",
        "RESTRICTION_DEV", "RESTRICTION_DEVPCT",
    };

    /// <summary>Starts over for a new session; the plan itself stays assigned.</summary>
    public void Reset()
    {
        _hasPrevious = false;
        _values.Clear();
        Restrictions.Reset();
        _passed.Clear();
        _prevOnGround = true;
        _airborneSince = _lastTouchdownAt = DateTime.MinValue;
        _touchdowns = _bounces = 0;
        _tdGs = _tdVs = _tdIas = 0;
        _tdg = _tdgSampled = _maxGAtContact = _lastMaxG = 0;
        _landingSummaryArmed = _landingSummaryDue = false;
        _tdgUntil = DateTime.MinValue;
        _tdFpm = _preLatched = _lastLatched = 0;
        _tdDist = null;
        _tdDistPct = null;
        _tdAutobrake = null;
        PendingTouchdown = null;
        _towDiff = _ldwDiff = _reserveDiff = _fuelArrDiff = null;
        _lastGroundWeight = 0;
        _fuelDest.Reset();
        _prevGearHandle = -1;
        _gearDownAt = DateTime.MinValue;
    }

    /// <summary>Diff in OFP units: the OFP reports its weights in its own units (lbs or kgs), sim reports lbs.</summary>
    double? DiffToOfp(double simLbs, double planned)
    {
        // A missing plan, or a zero planned or simulated weight, gives no diff instead of a
        // misleading one.
        if (Ofp is null || planned <= 0 || simLbs <= 0) return null;
        // Any unit other than "lbs", including none, is taken as kilograms; for example 154324 lbs
        // becomes about 70000 kg.
        double simInOfpUnits = string.Equals((Ofp.Units ?? "").Trim(), "lbs", StringComparison.OrdinalIgnoreCase)
            ? simLbs
            : simLbs / 2.20462262;
        return simInOfpUnits - planned;
    }

    void SetOrRemove(string key, double? value)
    {
        // Published values are rounded to one decimal; null removes the key so conditions see it
        // as unavailable.
        if (value is { } v) _values[key] = Math.Round(v, 1);
        else _values.Remove(key);
    }

    public void Update(FlightUpdate u, DateTime now)
    {
        bool onGround = u.Onground != 0;

        // A positive ground speed field wins; otherwise the knots field is used.
        double gs = u.GroundSpeed > 0 ? u.GroundSpeed : u.GroundSpeedKt;
        double phiRad = (u.WindDirection - u.Heading) * Math.PI / 180.0;
        // Wind direction is where the wind blows from: along the heading it is a headwind.
        double alongWind = u.WindSpeed * Math.Cos(phiRad);
        double acrossWind = u.WindSpeed * Math.Sin(phiRad);
        // Positive means a tailwind; for example wind from 180 at 10 kt on heading 360 gives
        // TAILWIND 10.
        _values["TAILWIND"] = -alongWind;
        _values["CROSSWIND"] = Math.Abs(acrossWind);

        // Seed the airborne clock the first time we see the plane in the air, so the
        // takeoff check below has a baseline on the very first sample.
        if (!_hasPrevious && !onGround) _airborneSince = now;

        if (_hasPrevious)
        {
            // --- Takeoff: wheels in the air. ---
            if (!onGround && _prevOnGround)
            {
                _airborneSince = now;

                // A takeoff more than a minute after the last touchdown starts a new flight:
                // clear the landing figures.
                if (_lastTouchdownAt != DateTime.MinValue && (now - _lastTouchdownAt).TotalSeconds > 60)
                {
                    _touchdowns = 0;
                    _bounces = 0;
                    _tdDist = null;
                    _tdDistPct = null;
                    _tdAutobrake = null;
                    _ldwDiff = _reserveDiff = _fuelArrDiff = null;
                    Restrictions.Reset();
                }

                if (u.ExtraVarsAvailable && Ofp is not null)
                    _towDiff = DiffToOfp(_lastGroundWeight, Ofp.Tow);
            }

            // --- Touchdown: wheels on the ground. ---
            else if (onGround && !_prevOnGround)
            {
                // With no known takeoff the airborne time is 0, so the contact can count neither
                // as a touchdown nor as a 2 s bounce.
                double airborneNow = _airborneSince == DateTime.MinValue ? 0 : (now - _airborneSince).TotalSeconds;
                double sincePrev = _lastTouchdownAt == DateTime.MinValue
                    ? double.MaxValue
                    : (now - _lastTouchdownAt).TotalSeconds;

                // A contact within 20 s of the previous one, or within the bounce window after
                // at least 2 s in the air, is a bounce.
                if (sincePrev <= 20 ||
                    (sincePrev <= BounceWindowSeconds && airborneNow >= 2))
                {
                    _bounces++;

                    // Later rate samples must differ from this latched value to count, so a bounce
                    // keeps the first contact's rate.
                    _preLatched = _lastLatched;
                }
                else if (airborneNow >= RealFlightAirborneSeconds) // A real, longer flight separates it from a bounce
                {
                    // Both G figures start over so this landing's maxima don't carry values from
                    // the last one.
                    _tdg = _tdgSampled = 0;
                    _touchdowns++;
                    // Cleared until this contact's own latched rate arrives.
                    _tdFpm = 0;
                    _preLatched = _lastLatched;
                    // Readings from the last airborne sample.
                    _tdGs = _lastAirGs;
                    _tdVs = _lastAirVs;
                    _tdIas = _lastAirIas;
                    // Unknown until SetTouchdownPoint reports it.
                    _tdDist = null;
                    _tdDistPct = null;
                    // The contact point, waiting to be measured against the runway.
                    PendingTouchdown = (u.Latitude, u.Longitude, u.Heading);
                    // The autobrake setting at the contact.
                    _tdAutobrake = u.AutobrakeSelector >= 0 ? u.AutobrakeSelector : null;

                    // Landing weights and fuel against the plan.
                    if (u.ExtraVarsAvailable && Ofp is not null)
                    {
                        _ldwDiff = DiffToOfp(u.TotalWeight, Ofp.Ldw);
                        _reserveDiff = DiffToOfp(u.FuelWeight, Ofp.FuelReserve);
                        _fuelArrDiff = DiffToOfp(u.FuelWeight, Ofp.FuelLanding);
                    }
                }

                // Runs for every contact, so each bounce restarts the 20 s and bounce windows and
                // the two-second sampling.
                _lastTouchdownAt = now;
                _tdgUntil = now.AddSeconds(2);
                // The simulator's peak G at the contact is the baseline; only a later rise above
                // it counts.
                _maxGAtContact = _lastMaxG;
                // A summary pending from before is withheld until this contact's window closes.
                _landingSummaryDue = false; // The sampling window is still open.
            }
        }

        // Sample G and the latched touchdown rate for two seconds after the contact; the simulator's
        // peak-G counts only when it has risen since the contact.
        if (_tdgUntil is var tgUntil && now <= tgUntil && u.ExtraVarsAvailable)
        {
            _tdgSampled = Math.Max(_tdgSampled, u.GForce);
            _tdg = Math.Max(_tdg, u.GForce);
            if (u.MaxGForce > _maxGAtContact + 0.01)
                _tdg = Math.Max(_tdg, u.MaxGForce);
            if (_touchdowns > 0) _landingSummaryArmed = true;
            // Only a new latched value counts, not the one left from before the contact.
            if (u.TouchdownFpm > 0 && Math.Abs(u.TouchdownFpm - _preLatched) > 0.5)
                _tdFpm = Math.Max(_tdFpm, u.TouchdownFpm);
        }

        // Recorded after the window check so the next contact compares against the value from
        // before it.
        if (u.ExtraVarsAvailable) _lastLatched = u.TouchdownFpm;
        if (u.ExtraVarsAvailable) _lastMaxG = u.MaxGForce;

        // The sampling window has closed: the landing summary is due.
        if (_landingSummaryArmed && now > _tdgUntil)
        {
            _landingSummaryArmed = false;
            _landingSummaryDue = true;
        }

        // Keep the latest airborne readings for the next contact's judgement.
        if (!onGround)
        {
            _lastAirVs = u.VerticalSpeed;
            _lastAirGs = gs;
            _lastAirIas = u.IndicatedAirspeed;
        }

        // Zero weights on the ground are skipped so the takeoff diff keeps the last valid weight.
        if (onGround && u.TotalWeight > 0)
            _lastGroundWeight = u.TotalWeight;                     // last weight on the ground
        else if (!onGround)
            _passed.AddRange(Restrictions.Update(u.Latitude, u.Longitude, u.Altitude));

        SetOrRemove("RESTRICTION_DEV", Restrictions.Last?.DeviationFt);
        SetOrRemove("RESTRICTION_DEVPCT", Restrictions.Last?.DeviationPct);

        _prevOnGround = onGround;
        _hasPrevious = true;
        _values["TOUCHDOWNS"] = _touchdowns;
        _values["BOUNCES"] = _bounces;
        _values["TDGS"] = _tdGs;
        _values["TDVS"] = _tdVs;
        _values["TDIAS"] = _tdIas;
        _values["TDG"] = _tdg;
        double sinkFpm = _tdFpm > 0 ? _tdFpm : Math.Abs(_tdVs);
        // Before any counted touchdown the touchdown rate and grade read 0 rather than stale
        // values.
        _values["TDFPM"] = _touchdowns > 0 ? sinkFpm : 0;
        _values["LANDINGGRADE"] = _touchdowns > 0 ? Grade(sinkFpm, _tdg) : 0;
        SetOrRemove("TDDIST", _tdDist);
        SetOrRemove("TDDISTPCT", _tdDistPct);
        SetOrRemove("AUTOBRAKE", u.AutobrakeSelector >= 0 ? u.AutobrakeSelector : null);
        SetOrRemove("TDAUTOBRAKE", _tdAutobrake);

        // Weight above the maximum gross weight.
        if (u.ExtraVarsAvailable && u.MaxGrossWeight > 0 && u.TotalWeight > 0)
            _values["OVERWEIGHT"] = u.TotalWeight - u.MaxGrossWeight;
        else
            _values.Remove("OVERWEIGHT");

        // Without a plan there are no plan diffs.
        if (Ofp is null)
        {
            // Removing the plan mid-flight also drops diffs computed against it.
            _towDiff = _ldwDiff = _reserveDiff = _fuelArrDiff = null;
        }
        SetOrRemove("OFP_TOW_DIFF", _towDiff);
        SetOrRemove("OFP_LDW_DIFF", _ldwDiff);
        SetOrRemove("OFP_RESERVE_DIFF", _reserveDiff);
        SetOrRemove("OFP_FUEL_ARR_DIFF", _fuelArrDiff);

        double? fuelDest = u.ExtraVarsAvailable
            ? _fuelDest.Update(now, onGround, u.FuelWeight, u.VerticalSpeed, gs, u.DisToAirport, u.SimRate)
            : null;
        SetOrRemove("FUEL_DEST_MIN", fuelDest);
        // The fuel log is throttled to at most once a minute.
        if (fuelDest is { } dm && (now - _fuelDestLoggedAt).TotalSeconds >= 60)
        {
            _fuelDestLoggedAt = now;
            double bpm = _fuelDest.BurnPerMinute ?? 0;
            Console.WriteLine($"[FuelDest] {dm:0.0} min | fuel {u.FuelWeight:0} lb, burn {bpm:0.0} lb/min " +
                              $"(endurance {(bpm > 0 ? u.FuelWeight / bpm : 0):0} min) | " +
                              $"dist {u.DisToAirport:0} NM, GS {gs:0} kt ({(gs > 0 ? u.DisToAirport / gs * 60 : 0):0} min) | " +
                              $"alt {u.Altitude:0}, VS {u.VerticalSpeed:0}, sim rate {u.SimRate:0.##}");
        }

        double left = u.FuelLeftWing, right = u.FuelRightWing;
        double maxWing = Math.Max(left, right);
        SetOrRemove("FUEL_IMBALANCE_PCT",
            left >= 0 && right >= 0 && maxWing > 0.5 ? Math.Abs(left - right) / maxWing * 100 : null);
        SetOrRemove("FUELFLOW_PPH", u.ExtraVarsAvailable && u.FuelFlow1 + u.FuelFlow2 > 0 ? u.FuelFlow1 + u.FuelFlow2 : null);

        // Vfe margin for the current flap handle position; none on the ground, with flaps up
        // or beyond the table.
        int flapsN = (int)Math.Round(u.FlapsHandleIdx);
        // Index 0 is flaps up and has no margin; indices past the table give none either.
        SetOrRemove("VFE_MARGIN", FlapModel is { } m && !onGround && flapsN > 0 && flapsN < m.VfeKt.Length
            ? m.VfeKt[flapsN] - u.IndicatedAirspeed : null);

        // Vlo margin in the air for the gear transit time after the gear goes down.
        if (_prevGearHandle == (int)GearCheck.Up && u.GearCheckDn == (int)GearCheck.Down)
            _gearDownAt = now;
        _prevGearHandle = u.GearCheckDn;
        SetOrRemove("VLO_MARGIN",
            VloKt is { } vlo && vlo > 0 && !onGround && (now - _gearDownAt).TotalSeconds <= GearTransitSeconds
                ? vlo - u.IndicatedAirspeed
                : null);

        // Cruise altitude against the plan's initial altitude, only for plans without step climbs.
        if (Ofp is not null && !onGround && Ofp.InitialAltitude > 0 && string.IsNullOrWhiteSpace(Ofp.StepClimbs))
            _values["OFP_CRUISE_DIFF"] = Math.Round(u.Altitude - Ofp.InitialAltitude, 0);
        else
            _values.Remove("OFP_CRUISE_DIFF");
    }
}
