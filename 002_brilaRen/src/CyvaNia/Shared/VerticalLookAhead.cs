using CyvaNia.Shared;
using System;
using System.Collections.Generic;

namespace CyvaNia.Shared
{
	/// <summary>The descent-rate bound solve that the altitude cage runs through the procedure's own fixes.</summary>
	public static class VerticalLookAhead
	{
		// Below this along-track distance a leg gives the solve nothing to work with, so it is skipped rather than divided by.
		private const double MinLegNm = 0.3;
		// A projected altitude may sit this far below a floor before that floor counts as violated; the same value is the minimum
		// ground speed, in knots, below which no solve is made.
		private const double FloorToleranceFt = 50;

		/// <summary>Solve the descent rate that meets the ceilings ahead and return the fix binding at it. Every fix with a ceiling
		/// whose leg gives the solve something to work with is evaluated - a ceiling demands the rate that just reaches it, and the
		/// binding fix is the one needing the steepest rate.
		/// <para>Returns null below the minimum ground speed or when there are no fixes ahead. When no ceiling restricts the descent,
		/// the result carries a null Fpm and no binding fix.</para>
		/// <para>Every floor fix at or before the binding fix is then checked against the chosen rate. If the descent would pass more
		/// than the tolerance below a floor, Fpm is null, Violated names that fix and AltAtViolated is the altitude projected there
		/// along the chosen rate.</para>
		/// </summary>
		public static Result Compute(double altitudeFt, double groundSpeedKt, IReadOnlyList<Fix> ahead)
		{
			if (groundSpeedKt < FloorToleranceFt || ahead.Count == 0) return null;
			// Converts a fix's distance into minutes to reach it at the current ground speed; 12
			// nm at 240 kt gives 12 / 240 * 60 = 3 minutes.
			double nd(Fix f) => f.AlongNm / groundSpeedKt * 60.0;
			Fix binding = null;
			var fpm = 0.0;
			foreach (var f in ahead)
			{
				if (f.Ceiling is not {} ceiling || f.AlongNm < MinLegNm) continue;
				// A fix already at or below its ceiling needs zero or a negative rate and can
				// never bind, since fpm starts at 0; 9000 ft to a 6000 ft ceiling in 3 minutes
				// needs 1000 fpm.
				var need = (altitudeFt - ceiling) / nd(f);
				if (need > fpm) { fpm = need; binding = f; }
			}
			// No ceiling demanded a positive rate, so there is no rate to test floors against.
			if (binding is null) return new Result(null, null, null, 0);
			foreach (var f in ahead)
				if (f.AlongNm <= binding.AlongNm && f.Floor is {} floor && f.AlongNm >= MinLegNm)
				{
					// Projects the chosen rate linearly to this fix; at 1000 fpm a fix 2 minutes
					// out sits at 9000 - 2000 = 7000 ft.
					var altitudeAt = altitudeFt - fpm * nd(f);
					// The first floor breached in list order is reported, so the order of ahead
					// decides which fix is named.
					if (altitudeAt < floor - FloorToleranceFt) return new Result(null, binding, f, altitudeAt);
				}
			return new Result(fpm, binding, null, 0);
		}

		/// <summary>The cage span one altitude restriction imposes - its ceiling at or below, its floor at or above, or both across a window.
		/// Each side is null where nothing binds from that side, and values that are not positive count as absent: at-or-below never sets
		/// a floor, at-or-above never sets a ceiling, a block window and an exact altitude set both. A glide-slope constraint takes its
		/// ceiling from the maximum, and its floor is the lower of the constraint altitude and the glide-slope value, or the glide-slope
		/// value alone where no constraint altitude is given.</summary>
		public static (double? ceiling, double? floor) Limits(AltitudeRestrictionType type, double? min, double? max, double? glideSlope)
		{
			// Zero or negative values are treated as no restriction on that side.
			double? Pos(double? v) => v is > 0 ? v : null;

			min = Pos(min);
			max = Pos(max);
			glideSlope = Pos(glideSlope);

			return type switch
			{
				AltitudeRestrictionType.AtOrBelow => (max, null),
				AltitudeRestrictionType.AtOrAbove => (null, min),
				AltitudeRestrictionType.BlockWindow => (max, min),
				AltitudeRestrictionType.Exact => (max ?? min, min ?? max),
				AltitudeRestrictionType.GlideSlope => (max, (min ?? max) switch { {} a => Math.Min(a, glideSlope ?? a), _ => glideSlope }),
				_ => (null, null)
			};
		}

		/// <summary>One fix ahead of the aircraft. <paramref name="AlongNm"/> is the ground distance from the aircraft; a null Ceiling
		/// or Floor means nothing binds on that side.</summary>
		public sealed record Fix(string Name, double AlongNm, double? Ceiling, double? Floor);

		public sealed record Result(double? Fpm, Fix Binding, Fix Violated, double AltAtViolated);
	}
}
