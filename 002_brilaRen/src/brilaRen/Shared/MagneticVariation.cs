/*
 * Computes magnetic declination from a spherical-harmonic field model whose coefficients the
 * static constructor parses once into static arrays. Declination converts a geodetic position to
 * geocentric, builds associated Legendre functions, sums the field components with coefficients
 * advanced linearly by the years since Epoch, and rotates back to geodetic axes before taking the
 * angle. ToMagnetic subtracts that declination from a true direction, using the current time and
 * sea level.
 */
using System;

namespace brilaRen.Shared;

/// <summary>
/// Magnetic declination (variation) from the World Magnetic Model (WMM2025 coefficients,
/// degree and order 12), so true directions can be shown as magnetic.
/// </summary>
public static class MagneticVariation
{
    const double Epoch = 2025.0;
    const int N = 12;
    const string Coefficients = @"
        1 0 -29351.8 0.0 12.0 0.0
        1 1 -1410.8 4545.4 9.7 -21.5
        2 0 -2556.6 0.0 -11.6 0.0
        2 1 2951.1 -3133.6 -5.2 -27.7
        2 2 1649.3 -815.1 -8.0 -12.1
        3 0 1361.0 0.0 -1.3 0.0
        3 1 -2404.1 -56.6 -4.2 4.0
        3 2 1243.8 237.5 0.4 -0.3
        3 3 453.6 -549.5 -15.6 -4.1
        4 0 895.0 0.0 -1.6 0.0
        4 1 799.5 278.6 -2.4 -1.1
        4 2 55.7 -133.9 -6.0 4.1
        4 3 -281.1 212.0 5.6 1.6
        4 4 12.1 -375.6 -7.0 -4.4
        5 0 -233.2 0.0 0.6 0.0
        5 1 368.9 45.4 1.4 -0.5
        5 2 187.2 220.2 0.0 2.2
        5 3 -138.7 -122.9 0.6 0.4
        5 4 -142.0 43.0 2.2 1.7
        5 5 20.9 106.1 0.9 1.9
        6 0 64.4 0.0 -0.2 0.0
        6 1 63.8 -18.4 -0.4 0.3
        6 2 76.9 16.8 0.9 -1.6
        6 3 -115.7 48.8 1.2 -0.4
        6 4 -40.9 -59.8 -0.9 0.9
        6 5 14.9 10.9 0.3 0.7
        6 6 -60.7 72.7 0.9 0.9
        7 0 79.5 0.0 -0.0 0.0
        7 1 -77.0 -48.9 -0.1 0.6
        7 2 -8.8 -14.4 -0.1 0.5
        7 3 59.3 -1.0 0.5 -0.8
        7 4 15.8 23.4 -0.1 0.0
        7 5 2.5 -7.4 -0.8 -1.0
        7 6 -11.1 -25.1 -0.8 0.6
        7 7 14.2 -2.3 0.8 -0.2
        8 0 23.2 0.0 -0.1 0.0
        8 1 10.8 7.1 0.2 -0.2
        8 2 -17.5 -12.6 0.0 0.5
        8 3 2.0 11.4 0.5 -0.4
        8 4 -21.7 -9.7 -0.1 0.4
        8 5 16.9 12.7 0.3 -0.5
        8 6 15.0 0.7 0.2 -0.6
        8 7 -16.8 -5.2 -0.0 0.3
        8 8 0.9 3.9 0.2 0.2
        9 0 4.6 0.0 -0.0 0.0
        9 1 7.8 -24.8 -0.1 -0.3
        9 2 3.0 12.2 0.1 0.3
        9 3 -0.2 8.3 0.3 -0.3
        9 4 -2.5 -3.3 -0.3 0.3
        9 5 -13.1 -5.2 0.0 0.2
        9 6 2.4 7.2 0.3 -0.1
        9 7 8.6 -0.6 -0.1 -0.2
        9 8 -8.7 0.8 0.1 0.4
        9 9 -12.9 10.0 -0.1 0.1
        10 0 -1.3 0.0 0.1 0.0
        10 1 -6.4 3.3 0.0 0.0
        10 2 0.2 0.0 0.1 -0.0
        10 3 2.0 2.4 0.1 -0.2
        10 4 -1.0 5.3 -0.0 0.1
        10 5 -0.6 -9.1 -0.3 -0.1
        10 6 -0.9 0.4 0.0 0.1
        10 7 1.5 -4.2 -0.1 0.0
        10 8 0.9 -3.8 -0.1 -0.1
        10 9 -2.7 0.9 -0.0 0.2
        10 10 -3.9 -9.1 -0.0 -0.0
        11 0 2.9 0.0 0.0 0.0
        11 1 -1.5 0.0 -0.0 -0.0
        11 2 -2.5 2.9 0.0 0.1
        11 3 2.4 -0.6 0.0 -0.0
        11 4 -0.6 0.2 0.0 0.1
        11 5 -0.1 0.5 -0.1 -0.0
        11 6 -0.6 -0.3 0.0 -0.0
        11 7 -0.1 -1.2 -0.0 0.1
        11 8 1.1 -1.7 -0.1 -0.0
        11 9 -1.0 -2.9 -0.1 0.0
        11 10 -0.2 -1.8 -0.1 0.0
        11 11 2.6 -2.3 -0.1 0.0
        12 0 -2.0 0.0 0.0 0.0
        12 1 -0.2 -1.3 0.0 -0.0
        12 2 0.3 0.7 -0.0 0.0
        12 3 1.2 1.0 -0.0 -0.1
        12 4 -1.3 -1.4 -0.0 0.1
        12 5 0.6 -0.0 -0.0 -0.0
        12 6 0.6 0.6 0.1 -0.0
        12 7 0.5 -0.1 -0.0 -0.0
        12 8 -0.1 0.8 0.0 0.0
        12 9 -0.4 0.1 0.0 -0.0
        12 10 -0.2 -1.0 -0.1 -0.0
        12 11 -1.3 0.1 -0.0 0.0
        12 12 -0.7 0.2 -0.1 -0.1
        ";

    /// <summary>
    /// Indexed [n, m] from 0 to N; row n = 0 and entries with m &gt; n stay zero and are never
    /// read, since the summation starts at n = 1 with m up to n.
    /// </summary>
    static readonly double[,] G = new double[N + 1, N + 1], H = new double[N + 1, N + 1];
    static readonly double[,] Gd = new double[N + 1, N + 1], Hd = new double[N + 1, N + 1];

    static MagneticVariation()
    {
        // TrimEntries also strips carriage returns, and RemoveEmptyEntries drops the blank first
        // and last lines of the verbatim string.
        foreach (var line in Coefficients.Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
        {
            var f = line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            int n = int.Parse(f[0]), m = int.Parse(f[1]);
            // Invariant culture keeps '.' as the decimal separator whatever the process culture;
            // each row holds n, m, g, h and their yearly rates.
            var c = System.Globalization.CultureInfo.InvariantCulture;
            G[n, m] = double.Parse(f[2], c); H[n, m] = double.Parse(f[3], c);
            Gd[n, m] = double.Parse(f[4], c); Hd[n, m] = double.Parse(f[5], c);
        }
    }

    /// <summary>Decimal year from a UTC timestamp.</summary>
    public static double DecimalYear(DateTime utc) =>
        utc.Year + (utc.DayOfYear - 1 + utc.TimeOfDay.TotalDays)
        / (DateTime.IsLeapYear(utc.Year) ? 366.0 : 365.0);

    /// <summary>Magnetic declination in degrees (positive = east). altKm is geodetic
    /// altitude above WGS-84; decimalYear defaults to now.</summary>
    public static double Declination(double latDeg, double lonDeg, double altKm = 0, double? decimalYear = null)
    {
        // ── geodetic→geocentric (WGS-84) ──
        double dt = (decimalYear ?? DecimalYear(DateTime.UtcNow)) - Epoch;
        // WGS-84 semi-axes in km; the block yields the sine and cosine of geocentric latitude
        // (spd, cpd), the geocentric radius rp, and altC and stc, the cosine and sine later used
        // to rotate from geocentric to geodetic axes.
        const double a = 6378.137, b = 6356.752314245;
        double a2 = a * a, b2 = b * b, c2 = a2 - b2, a4 = a2 * a2, b4 = b2 * b2, c4 = a4 - b4;
        double lat = latDeg * Math.PI / 180, lon = lonDeg * Math.PI / 180;
        double sp = Math.Sin(lat), cp = Math.Cos(lat), sp2 = sp * sp, cp2 = cp * cp;
        double rc = Math.Sqrt(a2 - c2 * sp2), hr = altKm * rc;
        double aOb2 = Math.Pow((hr + a2) / (hr + b2), 2);
        double spd = sp / Math.Sqrt(aOb2 * cp2 + sp2), cpd = Math.Sqrt(1 - spd * spd);
        double rp = Math.Sqrt(altKm * altKm + 2 * hr + (a4 - c4 * sp2) / (rc * rc));
        double ctc = Math.Sqrt(a2 * cp2 + b2 * sp2), altC = (altKm + ctc) / rp;
        double stc = c2 * cp * sp / (rp * ctc);
        // Keeps the division by cpd in the east-component sum finite at a pole.
        if (cpd < 1e-10) cpd = 1e-10; // pole floor

        // ── Legendre recursion ───────────────────────────────────────────────
        var P = new double[N + 1, N + 1]; var dP = new double[N + 1, N + 1];
        P[0, 0] = 1;
        for (int n = 1; n <= N; n++)
            for (int m = 0; m <= n; m++)
            {
                if (n == m)
                {
                    // Schmidt semi-normalized functions of sin(geocentric latitude): each diagonal
                    // term comes from the previous diagonal with factor sqrt((2n-1)/2n), taken as
                    // 1 for n = 1.
                    double e = (n == 1) ? 1 : Math.Sqrt((2.0 * n - 1) / (2.0 * n));
                    P[n, n] = e * cpd * P[n - 1, n - 1];
                    dP[n, n] = e * (cpd * dP[n - 1, n - 1] + spd * P[n - 1, n - 1]);
                }
                else
                {
                    // Off-diagonal terms use the two previous degrees; when n = m + 1 the n - 2
                    // term does not exist and is dropped. dP carries the derivatives through the
                    // same recursion.
                    double k = (2.0 * n - 1) / Math.Sqrt(n * n - m * m);
                    double l = (n - 2 >= m) ? Math.Sqrt((double)((n - 1) * (n - 1) - m * m) / (n * n - m * m)) : 0;
                    P[n, m] = k * spd * P[n - 1, m] - ((n - 2 >= m) ? l * P[n - 2, m] : 0);
                    dP[n, m] = k * (spd * dP[n - 1, m] - cpd * P[n - 1, m]) - ((n - 2 >= m) ? l * dP[n - 2, m] : 0);
                }
            }

        // ── Field summation ──────────────────────────────────────────────────
        double X = 0, Y = 0, Z = 0;
        for (int n = 1; n <= N; n++)
        {
            // Ratio of the model's 6371.2 km reference radius to rp, raised to n + 2.
            double cr = Math.Pow(6371.2 / rp, n + 2);
            for (int m = 0; m <= n; m++)
            {
                // Secular change is linear: two and a half years after Epoch, dt = 2.5 and G[1,0]
                // becomes -29351.8 + 2.5 × 12.0 = -29321.8.
                double g = G[n, m] + dt * Gd[n, m], hh = H[n, m] + dt * Hd[n, m];
                double cm = Math.Cos(m * lon), sm = Math.Sin(m * lon);
                double g11 = g * cm + hh * sm;
                // X accumulates the radial component, Y the latitudinal one through dP, and Z the
                // east component.
                X += (n + 1) * cr * g11 * P[n, m];
                Y -= cr * g11 * dP[n, m];
                Z += cr * m * (g * sm - hh * cm) * P[n, m] / cpd;
            }
        }

        // ── Rotate to geodetic; declination = atan2(east, north) ─────────────
        double bz = -Y * altC - X * stc;
        // Atan2 gives -180 to 180 degrees, so a westerly variation comes out negative.
        double de = Math.Atan2(Z, bz) * 180 / Math.PI;
        return de;
    }

    /// <summary>True direction rendered magnetic, 1-360 (0 true = 360, never 0).</summary>
    public static int ToMagnetic(double trueDeg, double latDeg, double lonDeg)
    {
        // A double % keeps the sign, so the +360 and second % wrap negatives: true 5 with
        // declination +10 gives -5, then 355. Rounding 359.6 gives 360 and 0.2 gives 0, which is
        // returned as 360.
        int m = (int)Math.Round(((trueDeg - Declination(latDeg, lonDeg)) % 360 + 360) % 360);
        return m == 0 ? 360 : m;
    }
}
