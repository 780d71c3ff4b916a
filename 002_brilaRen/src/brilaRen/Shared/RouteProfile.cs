using CyvaNia.Shared;

namespace brilaRen.Shared;

/// <summary>
/// Altitudes do perfil de uma rota montada pelo gerador de rotas.
///
/// <para>O fixo que já tem altitude, ou uma restrição mínima, máxima ou de glide slope, fica com ela. Os demais recebem
/// o cruzeiro pedido, limitado por uma rampa de <see cref="FeetPerNmAt3Deg"/> pés por milha a partir de cada fixo com
/// altitude, da elevação da partida e da elevação da chegada, arredondado à centena.</para>
///
/// <para>Nos fixos de STAR e de IAP a altitude não sobe em relação à do fixo anterior; nos de SID não passa a do
/// fixo seguinte.</para>
/// </summary>
public static class RouteProfile
{
    /// <summary>Rampa de cerca de 3°, em pés por milha.</summary>
    public const int FeetPerNmAt3Deg = 318;

    /// <summary>
    /// <c>ordered</c> já na ordem da rota; a partida e a chegada nunca recebem altitude. O <c>distance</c> de cada fixo
    /// intermediário passa a ser a distância, em metros, até o fixo seguinte; o da partida e o da chegada, 0.
    /// </summary>
    public static void Apply(List<PlaceMark> ordered, int cruiseFt, int depElevFt = 0, int arrElevFt = 0)
    {
        int n = ordered.Count;
        // With fewer than two fixes there are no end points, so nothing is changed.
        if (n < 2) return;

        // Distância acumulada até cada fixo.
        var cum = new double[n];
        for (int i = 1; i < n; i++) cum[i] = cum[i - 1] + DistanceNm(ordered[i - 1], ordered[i]);

        // Altitudes conhecidas: a elevação nas pontas; nos demais, a do próprio fixo ou a da restrição.
        var known = new int?[n];
        // The end elevations anchor the ramps, so fixes near the airports are capped low. For
        // example, with 2000 ft at 10 nm and a fix at 30 nm, the cap is 2000 + 318·20 = 8360,
        // rounded to 8400.
        known[0] = depElevFt;
        known[n - 1] = arrElevFt;
        for (int i = 1; i < n - 1; i++)
        {
            PlaceMark p = ordered[i];
            if (p.Altitude > 0) known[i] = p.Altitude;
            else if ((p.MinAltitude ?? p.MaxAltitude ?? p.GlideSlopeAltitude) is double r && r > 0)
                known[i] = (int)Math.Round(r);
        }

        // Sem altitude conhecida: o cruzeiro, limitado pela rampa a partir de cada altitude conhecida.
        for (int i = 1; i < n - 1; i++)
        {
            if (known[i] is int fixedAlt)
            {
                ordered[i].Altitude = fixedAlt;
                continue;
            }

            double alt = cruiseFt;
            // Every known altitude caps this fix, so the lowest ramp wins. This loop is O(n²) in
            // the fix count.
            for (int j = 0; j < n; j++)
                if (known[j] is int a && j != i)
                    alt = Math.Min(alt, a + FeetPerNmAt3Deg * Math.Abs(cum[i] - cum[j]));
            ordered[i].Altitude = (int)Math.Round(Math.Max(0, Math.Round(alt / 100) * 100));
        }

        // Na STAR e na IAP a altitude só desce.
        for (int i = 1; i < n - 1; i++)
            if (known[i] is null && ordered[i].origem is "star" or "iap")
                ordered[i].Altitude = Math.Min(ordered[i].Altitude, ordered[i - 1].Altitude);

        // Na SID a altitude só sobe.
        for (int i = n - 2; i >= 1; i--)
            if (known[i] is null && ordered[i].origem == "sid" && ordered[i + 1].Altitude > 0)
                ordered[i].Altitude = Math.Min(ordered[i].Altitude, ordered[i + 1].Altitude);

        for (int i = 0; i < n; i++)
            ordered[i].distance = i > 0 && i < n - 1 ? Math.Round(DistanceNm(ordered[i], ordered[i + 1]) * 1852) : 0;
    }

    private static double DistanceNm(PlaceMark a, PlaceMark b)
    {
        const double D = Math.PI / 180;
        double dLat = (b.Latitude - a.Latitude) * D, dLon = (b.Longitude - a.Longitude) * D;
        double h = Math.Pow(Math.Sin(dLat / 2), 2)
                 + Math.Cos(a.Latitude * D) * Math.Cos(b.Latitude * D) * Math.Pow(Math.Sin(dLon / 2), 2);
        return 6880.13 * Math.Asin(Math.Sqrt(Math.Clamp(h, 0, 1)));
    }
}
