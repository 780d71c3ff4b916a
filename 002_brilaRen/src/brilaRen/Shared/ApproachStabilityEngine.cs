using System;
using System.Collections.Generic;

namespace brilaRen.Shared
{
	public class ApproachTelemetry
	{
		public double GrossWeightKg { get; set; }
		public FlapSetting FlapPosition { get; set; }

		public double HeadwindKnots { get; set; }
		public double GustKnots { get; set; }
		public bool IsInIMC { get; set; }

		public double VerticalSpeed { get; set; }
		public double IndicatedAirspeed { get; set; }
		public double CrossTrackErrorNM { get; set; }
		public bool IsGearDownAndLocked { get; set; }
		public bool IsLandingFlapsSet { get; set; }
		public bool IsSpeedBrakesRetracted { get; set; }
		public double DecisionAltitudeMSL { get; set; }
		public bool IsRunwayInSight { get; set; }
		public double AltitudeMSL { get; set; }

		public double TdzeMSL { get; set; }
		public double TchFT { get; set; }
		public double DistanceToRunwayNM { get; set; }
		public double TargetGlidepathSlope { get; set; }
	}

	public class VerticalProfileResult
	{
		public double AltitudeAGL { get; set; }
		public double TargetAltitudeAGL { get; set; }
		public double TargetAltitudeMSL { get; set; }
		public double VerticalDeviationFT { get; set; }
		public double CurrentGlidepathSlope { get; set; }
		public bool ReachedDecisionAltitude { get; set; }
	}

	public class StabilityViolation
	{
		public string Code { get; }
		public string Message { get; }
		public StabilityViolation(string code, string message) { Code = code; Message = message; }
	}

	public class StabilityReport
	{
		public double CalculatedVref { get; set; }
		/// <summary>
		/// Target Vapp = Vref + a margin of 5 kt + half the headwind + the gust,
		/// kept within [5; 15] kt.
		/// </summary>
		public double CalculatedTargetVapp { get; set; }

		/// <summary>
		/// Above the gate Verify returns before adding any violation, so the report counts as
		/// stabilised there even with warnings.
		/// </summary>
		public bool IsStabilized => Violations.Count == 0;

		public VerticalProfileResult Profile { get; set; } = new VerticalProfileResult();

		/// <summary>
		/// Height AGL of the stabilization gate: 1000 ft in IMC, else 500 ft.
		/// </summary>
		public double GateHeightAGL { get; set; }
		public List<StabilityViolation> Violations { get; } = new List<StabilityViolation>();
		public List<string> Warnings { get; } = new List<string>();

		public void AddViolation(string code, string message) => Violations.Add(new StabilityViolation(code, message));
	}

	public class ApproachStabilityEngine
	{
		public AircraftPerformanceProfile PerformanceProfile { get; set; }

		public ApproachStabilityEngine(AircraftPerformanceProfile profile = null)
		{
			// A null profile falls back to the default reference figures.
			PerformanceProfile = profile ?? new AircraftPerformanceProfile();
		}

		/// <summary>
		/// Profile + stabilization check for the current telemetry.
		/// </summary>
		public StabilityReport Verify(ApproachTelemetry t)
		{
			var report = new StabilityReport();

			// Vref and dynamic Vapp
			report.CalculatedVref = CalculateVref(t.GrossWeightKg, t.FlapPosition);
			report.CalculatedTargetVapp = CalculateTargetVapp(report.CalculatedVref, t.HeadwindKnots, t.GustKnots);

			// Vertical profile

            var v = CalculateVerticalProfile(t);

			report.Profile = v;

			// Stabilization gate: 1000 ft AGL IMC, 500 ft AGL VMC:

			report.GateHeightAGL = t.IsInIMC ? 1000.0 : 500.0;

			// Gate check uses height above touchdown zone, not MSL altitude.
			if (v.AltitudeAGL > report.GateHeightAGL)
			{
				// Above the gate: only a preventive warning for a high rate of descent (> 1200 fpm).
				if (Math.Abs(t.VerticalSpeed) > 1200.0)
				{
					report.Warnings.Add("PREVENTIVE: Rate of Descent elevada acima do gate (> 1200 fpm).");
				}
				// Returns early: speed, path and configuration are checked only at or below the
				// gate.
				return report;
			}

			// Below the gate: every criterion must be met
			if (Math.Abs(t.VerticalSpeed) > 1000.0)
			{
				report.AddViolation("UNSTAB_ROD", $"Rate of Descent excessiva: {Math.Abs(t.VerticalSpeed):F0} fpm (Máx: 1000 fpm)");
			}

			// High and low are exclusive; the band is asymmetric, +100 ft to -50 ft.
			if (v.VerticalDeviationFT > 100.0)
			{
				report.AddViolation("UNSTAB_PATH_HIGH", $"Muito acima da rampa ideal: +{v.VerticalDeviationFT:F0} ft (Máx: +100 ft)");
			}
			else if (v.VerticalDeviationFT < -50.0)
			{
				report.AddViolation("UNSTAB_PATH_LOW", $"Abaixo da rampa ideal: {v.VerticalDeviationFT:F0} ft (Máx: -50 ft)");
			}

			if (v.CurrentGlidepathSlope > 4.0)
			{
				report.AddViolation("UNSTAB_STEEP_SLOPE", $"Rampa de descida demasiado íngreme: {v.CurrentGlidepathSlope:F1}° (Máx: 4.0°)");
			}

			// Speed: within -5/+15 kt of Vref
			double speedDelta = t.IndicatedAirspeed - report.CalculatedVref;
			// The speed is measured against Vref, not the computed Vapp.
			if (speedDelta > 15.0)
			{
				report.AddViolation("UNSTAB_SPEED_HIGH", $"Velocidade elevada: {t.IndicatedAirspeed:F0} kt (+{speedDelta:F0} kt acima da Vref {report.CalculatedVref:F0} kt)");
			}
			else if (speedDelta < -5.0)
			{
				report.AddViolation("UNSTAB_SPEED_LOW", $"Velocidade perigosa: {t.IndicatedAirspeed:F0} kt ({speedDelta:F0} kt abaixo da Vref {report.CalculatedVref:F0} kt)");
			}

			if (Math.Abs(t.CrossTrackErrorNM) > 0.25)
			{
				report.AddViolation("UNSTAB_LATERAL", $"Desvio lateral do eixo da pista: {Math.Abs(t.CrossTrackErrorNM):F2} NM (Máx: 0.25 NM)");
			}

			if (!t.IsGearDownAndLocked)
			{
				report.AddViolation("UNSTAB_GEAR", "Trem de aterragem não está baixado e travado");
			}

			if (!t.IsLandingFlapsSet)
			{
				report.AddViolation("UNSTAB_FLAPS", "Flaps não estão na posição final de aterragem");
			}

			if (!t.IsSpeedBrakesRetracted)
			{
				report.AddViolation("UNSTAB_SPEEDBRAKES", "Speedbrakes armados / estendidos abaixo do gate");
			}

			// DA/MDA reached without the runway in sight
			if (v.ReachedDecisionAltitude && !t.IsRunwayInSight)
			{
				report.AddViolation("DA_NO_VISUAL", $"Atingiu a DA/MDA ({t.DecisionAltitudeMSL:F0} ft MSL) sem contacto visual com a pista");
			}

			return report;
		}

		public double CalculateVref(double grossWeightKg, FlapSetting flapSetting)
		{
			// Without a weight reading, use the profile's reference weight.
			if (grossWeightKg <= 0) grossWeightKg = PerformanceProfile.ReferenceWeightKg;

			// Full and 40 flaps use the full-flaps base Vref; any other setting the partial one.
			double baseVrefKt = flapSetting == FlapSetting.FlapsFull || flapSetting == FlapSetting.Flaps40
				? PerformanceProfile.BaseVrefFlapsFull : PerformanceProfile.BaseVrefFlapsPartial;

			// Vref scales with the square root of the weight ratio.
			double weightFactor = grossWeightKg / PerformanceProfile.ReferenceWeightKg;

			// Example: 72,000 kg with full flaps gives 135 × sqrt(72000/64000) ≈ 143.2 kt. A zero
			// reference weight would divide by zero.
			double vrefKt = baseVrefKt * Math.Sqrt(weightFactor);
			return Math.Round(vrefKt, 1);
		}

		/// <summary>
		/// Height above the touchdown zone, target glide path height at the current distance,
		/// vertical deviation, current glide angle and whether the DA/MDA was reached.
		/// </summary>
		public VerticalProfileResult CalculateVerticalProfile(ApproachTelemetry t)
		{
			var res = new VerticalProfileResult
			{
				// Aircraft height above the touchdown zone
				AltitudeAGL = Math.Max(0, t.AltitudeMSL - t.TdzeMSL)
			};

			// Target path height at current distance:
			// Altitude = TchFT + (distance_ft * tan(glidepath_angle)), 3° by default
			double glidepathAngleRad = (t.TargetGlidepathSlope > 0 ? t.TargetGlidepathSlope : 3.0) * (Math.PI / 180.0);
			// 6076.115 ft per NM. Example: 3° at 3 NM with TCH 50 gives about 50 + 18228 × 0.0524
			// ≈ 1005 ft.
			res.TargetAltitudeAGL = t.TchFT + (t.DistanceToRunwayNM * 6076.115 * Math.Tan(glidepathAngleRad));
			res.TargetAltitudeMSL = t.TdzeMSL + res.TargetAltitudeAGL;

			// Positive = above the glide path, negative = below
			res.VerticalDeviationFT = t.AltitudeMSL - res.TargetAltitudeMSL;

			// Current glide angle from the height above TCH and the ground distance
			if (t.DistanceToRunwayNM > 0)
			{
				// Height is taken above TCH to match the target formula; at or below TCH the angle
				// is 0.
				double heightAboveTCH = Math.Max(0, res.AltitudeAGL - t.TchFT);
				double groundDistFt = t.DistanceToRunwayNM * 6076.115;
				res.CurrentGlidepathSlope = Math.Atan2(heightAboveTCH, groundDistFt) * (180.0 / Math.PI);
			}

			// Decision Altitude/MDA reached
			if (t.DecisionAltitudeMSL > 0)
			{
				res.ReachedDecisionAltitude = t.AltitudeMSL <= t.DecisionAltitudeMSL;
			}

			return res;
		}

        // Target approach speed: Vref + 5 kt + half the headwind + the gust, margin kept within [5; 15] kt.
        public double CalculateTargetVapp(double vref, double headwindKnots, double gustKnots)
        {
            // Negative headwind or gust is treated as zero. Example: 20 kt headwind and 8 kt gust
            // give 5+10+8 = 23, clamped to 15.
            double margin = Math.Clamp(5.0 + 0.5 * Math.Max(0, headwindKnots) + Math.Max(0, gustKnots), 5.0, 15.0);
            return Math.Round(vref + margin, 1);
        }
    }
}
