namespace brilaRen.Shared;

/// <summary>
/// Interpreta as pernas de um procedimento como um desenho contínuo sobre a carta:
/// linhas retas entre fixos, tracejadas nas pernas sem fim fixo e arcos nas curvas de
/// raio fixo (RF), com os vértices concordados. Não faz E/S.
/// </summary>
public static class ProcedureLegMap
{
    /// <summary>Pernas cujo fim não é um fixo próprio: a rota prossegue depois, em função do que ocorrer (subida, vento, vetoração da ATC). Tracejadas no desenho.</summary>
    public static readonly HashSet<string> Floating = new(StringComparer.OrdinalIgnoreCase) { "VA", "VI", "VM", "VD", "VR", "CA", "CI", "CD", "CR", "FA", "FC", "FD", "FM" };

    /// <summary>Raio nominal, em milhas náuticas, da concordância (fly-by) nas curvas do procedimento.</summary>
    public const double TurnRadiusNm = 1.5;

    /// <summary>Trecho reto mínimo capaz de carregar a concordância do raio nominal dos dois vértices que une.</summary>
    const double MinLegNm = 0.5;

    /// <summary>Raio médio da Terra em milhas náuticas.</summary>
    const double EarthNm = 3440.065;

    /// <summary>
    /// Concorda os vértices do desenho: cada canto deixa de ser um ângulo duro de fix para fix
    /// e passa a ser um arco contínuo entre os dois trechos, com o raio nominal do procedimento
    /// (<see cref="TurnRadiusNm" />).
    ///
    /// Só nos vértices de contorno (fly-by): nos fixos de passagem (fly-over) e nos trechos em arco
    /// o desenho fica como está. Curvas de mais de 135° viram uma curva de reversão no início do
    /// trecho seguinte.
    /// </summary>
    static void SmoothCorners(List<Segment> segs, IReadOnlyList<ProcedureLegs.Leg> legs)
    {
        // Fixes flown over by any leg, compared by name without regard to case, are never rounded.
        var overFlown = new HashSet<string>(legs.Where(l => l.FlyOver && l.Fix.Length > 0).Select(l => l.Fix), StringComparer.OrdinalIgnoreCase);
        var gen = new FlightPathGenerator();

        // Extremidades de cada trecho em [lon, lat]; a concordância reescreve os vértices
        // vizinhos dos DOIS trechos que entram num fix - o que um trecho perde o outro ganha.
        var ends = segs.Select(s => (a: s.Coordinates[0], b: s.Coordinates[^1])).ToList();

        for (int i = 0; i + 1 < segs.Count; i++)
        {
            var sa = segs[i];
            var sb = segs[i + 1];
            // Uma perna RF já é uma curva: não se concorda com ela.
            if (sa.Kind == "arc" || sb.Kind == "arc") continue;
            if (overFlown.Contains(sa.To)) continue;
            var p = ends[i].a;
            var m = ends[i].b;
            var n = ends[i + 1].b;
            // Consecutive segments may not share a point when a floating leg or a repeated
            // position lies between them; in that case the corner is left untouched.
            if (DistanceNm(m[1], m[0], ends[i + 1].a[1], ends[i + 1].a[0]) > 0.01) continue; // vértice não é compartilhado
            var d1 = DistanceNm(p[1], p[0], m[1], m[0]); // milhas náuticas até o fix
            var d2 = DistanceNm(m[1], m[0], n[1], n[0]);
            // Both straight pieces must be at least MinLegNm long, otherwise the arc would leave
            // the piece.
            if (d1 < MinLegNm || d2 < MinLegNm) continue; // cabe a concordância completa nos dois trechos?

            var P1 = new CyvaNia.Shared.Location(p[1], p[0], 0);
            var M = new CyvaNia.Shared.Location(m[1], m[0], 0);
            var P2 = new CyvaNia.Shared.Location(n[1], n[0], 0);

            // Entrada e saída quase opostas: em vez de concordar, desenha a curva de reversão
            // no início do trecho seguinte, com afastamento de até metade dele (no máximo 6 NM).
            if (TurnDeg(p, m, n) > 135)
            {
                // The lead-out is in metres: half of the next piece, capped at 6 NM, times 1852.
                // Example: d2 = 20 NM gives min(10, 6)·1852 = 11112 m.
                var hairpin = gen.GenerateHairpinTurn(P1, M, P2, TurnRadiusNm, Math.Min(d2 * 0.5, 6) * 1852);
                if (hairpin.Count > 1)
                {
                    var turn = hairpin.Select(q => new[] { q.Longitude, q.Latitude }).ToList();
                    // Only the start of the next segment is replaced; the previous one keeps its
                    // end at the fix.
                    sb.Coordinates.RemoveAt(0);
                    sb.Coordinates.InsertRange(0, turn);
                    continue;
                }
            }

            // The arc's tangent points lie R·tan(turn/2) from the fix; both pieces must hold them.
            double lead = TurnRadiusNm * Math.Tan(Rad(TurnDeg(p, m, n)) / 2);
            if (d1 < lead || d2 < lead) continue;
            IReadOnlyList<CyvaNia.Shared.Location> arc = gen.GenerateFlyByArc(P1, M, P2, TurnRadiusNm, 12);
            if (arc.Count < 2) continue;
            // The middle point of the arc goes to both segments (Take(mid + 1) and Skip(mid)), so
            // the drawing stays continuous without a duplicated gap.
            int mid = arc.Count / 2;

            // Ponto de tangência vai para os DOIS trechos: o fim do anterior e o início do posterior.
            sa.Coordinates.RemoveAt(sa.Coordinates.Count - 1);
            sa.Coordinates.AddRange(arc.Take(mid + 1).Select(q => new[] { q.Longitude, q.Latitude }));
            sb.Coordinates.RemoveAt(0);
            sb.Coordinates.InsertRange(0, arc.Skip(mid).Select(q => new[] { q.Longitude, q.Latitude }));
        }
    }

    /// <summary>
    /// Absolute change of direction at b, in degrees from 0 to 180, on a flat plane local to b:
    /// longitude differences are scaled by cos(lat of b) so east and north distances are
    /// comparable. Example: a straight continuation gives 0, a full reversal gives 180.
    /// </summary>
    static double TurnDeg(double[] a, double[] b, double[] c)
    {
        double k = Math.Cos(Rad(b[1]));
        double ux = (b[0] - a[0]) * k, uy = b[1] - a[1], vx = (c[0] - b[0]) * k, vy = c[1] - b[1];
        return Math.Abs(Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy)) * 180 / Math.PI;
    }

    /// <summary>Nome curto da perna (terminação do ARINC 424), do nome completo devolvido pelo <see cref="ProcedureLegs.Describe" />.</summary>
    public static string LegName(string pathTerminator)
    {
        string d = ProcedureLegs.Describe(pathTerminator);
        int colon = d.IndexOf(':');
        // Without a colon, or with one at position 0, the whole description is returned.
        return colon > 0 ? d[..colon] : d;
    }

    /// <summary>
    /// Constrói os segmentos do desenho a partir da sequência de pernas do procedimento já montada
    /// na ordem de percurso. Pernas sem posição própria marcam o trecho seguinte como tracejado.
    /// </summary>
    public static List<Segment> Build(IReadOnlyList<ProcedureLegs.Leg> legs, string procedure)
    {
        var segs = new List<Segment>();
        ProcedureLegs.Leg? prev = null;
        string pending = "";
        foreach (var leg in legs)
        {
            // The position (0, 0) is treated as "no position". Such legs are skipped and only mark
            // the next segment as dashed.
            bool hasPos = leg.Lat != 0 || leg.Lon != 0;
            string pt = (leg.PathTerminator ?? "").Trim().ToUpperInvariant();
            if (!hasPos)
            {
                // Only the first terminator without a position after a drawn fix is kept; a
                // terminator before the first position is discarded.
                if (prev is not null && pending.Length == 0) pending = pt;
                continue;
            }
            if (prev is null) { prev = leg; continue; }
            // A fix that repeats the previous position produces no segment. It becomes the new
            // starting point, and the pending terminator carries over to the next segment.
            if (DistanceNm(prev.Lat, prev.Lon, leg.Lat, leg.Lon) < 0.01)
            {
                prev = leg;
                continue;
            }

            string effPt = pending.Length > 0 ? pending : pt;
            // A pending floating leg takes priority over RF, and a segment is only drawn as an arc
            // if it has a known centre.
            bool isArc = pending.Length == 0 && pt == "RF" && leg.IsRf && (leg.CenterLat != 0 || leg.CenterLon != 0);
            string kind = isArc ? "arc" : pending.Length > 0 || Floating.Contains(pt) ? "dashed" : "solid";

            double? radius = null;
            List<double[]> coords;
            if (isArc)
            {
                radius = DistanceNm(leg.CenterLat, leg.CenterLon, leg.Lat, leg.Lon);
                coords = ArcPoints(prev.Lat, prev.Lon, leg.Lat, leg.Lon, leg.CenterLat, leg.CenterLon, leg.RightTurn);
            }
            else
            {
                coords = new List<double[]>
                {
                    new[] { prev.Lon, prev.Lat },
                    new[] { leg.Lon, leg.Lat },
                };
            }
            string tooltip = string.Join("\n", new List<string>
            {
                "Leg Type: " + (effPt.Length > 0 ? effPt : "--") + (LegName(effPt).Length > 0 ? " (" + LegName(effPt) + ")" : ""),
                "From: " + prev.Fix + " → To: " + leg.Fix,
            });
            if (isArc) tooltip += $"\nTurn Radius: {radius:0.00} NM | Center Fix: {(leg.CenterFix.Length > 0 ? leg.CenterFix : "—")} | {(leg.RightTurn ? "right" : "left")} turn";
            else if (kind == "dashed") tooltip += pending.Length > 0
                ? "\nNo fix of its own: the path to the next fix depends on the climb, the wind or ATC"
                : "\nNot a fixed path: flown on a heading / course until its end condition";
            if (leg.AltitudeFt > 0) tooltip += $"\nAltitude at {leg.Fix}: {leg.AltitudeFt} ft";
            if (procedure.Length > 0) tooltip += "\n" + procedure;

            segs.Add(new Segment(
                Kind: kind,
                LegType: pending.Length > 0 ? pending : pt,
                From: prev.Fix,
                To: leg.Fix,
                Coordinates: coords,
                RadiusNm: radius,
                CenterFix: leg.CenterFix,
                CenterLat: isArc ? leg.CenterLat : null,
                CenterLon: isArc ? leg.CenterLon : null,
                RightTurn: leg.RightTurn,
                Procedure: procedure,
                Tooltip: tooltip));

            prev = leg;
            pending = "";
        }
        // Rounding comes last, after all segments exist, because it changes the coordinates of
        // adjacent pairs.
        SmoothCorners(segs, legs);
        return segs;
    }

    /// <summary>
    /// Pontos [lon, lat] do arco de raio fixo de uma perna RF, em passos de no máximo 5° em torno
    /// do centro, no sentido da curva; o raio varia linearmente do início ao fim e os extremos são
    /// exatamente os dois fixos.
    /// </summary>
    public static List<double[]> ArcPoints(double lat1, double lon1, double lat2, double lon2, double cLat, double cLon, bool right)
    {
        double b1 = BearingDeg(cLat, cLon, lat1, lon1);
        double b2 = BearingDeg(cLat, cLon, lat2, lon2);
        double r1 = DistanceNm(cLat, cLon, lat1, lon1);
        double r2 = DistanceNm(cLat, cLon, lat2, lon2);
        // Sweep is positive clockwise for a right turn and negative for a left one, always within
        // (-360, 360). The double modulo keeps the result non-negative before the sign is applied,
        // because C# % keeps the sign of the dividend.
        double sweep = right ? ((b2 - b1) % 360 + 360) % 360 : -(((b1 - b2) % 360 + 360) % 360);
        // At most 5° per step and at least 2 steps, so even a tiny arc has a midpoint. Example: a
        // 92° sweep gives ceil(18.4) = 19 steps and 20 points.
        int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / 5));
        var pts = new List<double[]>();
        for (int i = 0; i <= n; i++)
        {
            double t = (double)i / n;
            var (lat, lon) = Destination(cLat, cLon, b1 + sweep * t, r1 + (r2 - r1) * t);
            pts.Add(new[] { lon, lat });
        }
        // The end points are overwritten with the exact fixes so that rounding in Destination
        // cannot open a gap with the neighbouring segments.
        pts[0] = new[] { lon1, lat1 };
        pts[^1] = new[] { lon2, lat2 };
        return pts;
    }

    /// <summary>
    /// Centro (lat, lon) do arco RF a partir da corda fix→fix: parte do meio da corda e desloca-se
    /// pela mediatriz para o lado da curva. Se a corda for nula, devolve o segundo fixo.
    /// </summary>
    public static (double Lat, double Lon) RfCentreFromChord(double lat1, double lon1, double lat2, double lon2, double radiusNm, bool right)
    {
        double mlat = (lat1 + lat2) / 2, mlon = (lon1 + lon2) / 2;
        double k = Math.Cos(Rad(mlat));
        double dx = (lon1 - mlon) * 60 * k, dy = (lat1 - mlat) * 60;
        double ex = (lon2 - mlon) * 60 * k, ey = (lat2 - mlat) * 60;
        double dxE = ex - dx, dyE = ey - dy;
        double chord = Math.Sqrt(dxE * dxE + dyE * dyE);
        if (chord < 1e-6) return (lat2, lon2);
        double half = chord / 2;
        // If the radius is shorter than half the chord, it is raised to half the chord, so h is
        // never the square root of a negative number. In that case the centre sits at the midpoint
        // of the chord.
        double R = Math.Max(radiusNm, half);
        double h = Math.Sqrt(R * R - half * half);
        // Unit vector perpendicular to the chord (east, north), rotated clockwise from the
        // direction fix1→fix2, which puts the centre on the right for a right turn.
        double mdx = dyE / chord, mdy = -dxE / chord;
        if (!right) { mdx = -mdx; mdy = -mdy; }
        // Distances inside the method are in NM (1 minute of latitude = 1 NM); dividing by 60 and
        // by 60·k converts back to degrees.
        return (mlat + mdy * h / 60, mlon + mdx * h / (60 * k));
    }

    static double Rad(double d) => d * Math.PI / 180;

    public static double DistanceNm(double lat1, double lon1, double lat2, double lon2)
    {
        // Twice the Earth radius, because the formula uses atan2 of half the central angle.
        const double r = 3440.065 * 2; // nm
        double dLat = Rad(lat2 - lat1), dLon = Rad(lon2 - lon1);
        double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return r * Math.Atan2(Math.Sqrt(h), Math.Sqrt(1 - h));
    }

    static double BearingDeg(double lat1, double lon1, double lat2, double lon2)
    {
        double l1 = Rad(lat1), l2 = Rad(lat2), dl = Rad(lon2 - lon1);
        double y = Math.Sin(dl) * Math.Cos(l2), x = Math.Cos(l1) * Math.Sin(l2) - Math.Sin(l1) * Math.Cos(l2) * Math.Cos(dl);
        return (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
    }

    static (double Lat, double Lon) Destination(double lat, double lon, double bearingDeg, double distNm)
    {
        double d = distNm / EarthNm, brg = Rad(bearingDeg);
        double l1 = Rad(lat), lo1 = Rad(lon);
        double l2 = Math.Asin(Math.Sin(l1) * Math.Cos(d) + Math.Cos(l1) * Math.Sin(d) * Math.Cos(brg));
        double lo2 = lo1 + Math.Atan2(Math.Sin(brg) * Math.Sin(d) * Math.Cos(l1), Math.Cos(d) - Math.Sin(l1) * Math.Sin(l2));
        return (l2 * 180 / Math.PI, lo2 * 180 / Math.PI);
    }

    /// <summary>Um segmento a desenhar.</summary>
    public sealed record Segment(
        string Kind,                 // arc | dashed | solid
        string LegType,              // terminação ARINC 424 da perna
        string From,
        string To,
        List<double[]> Coordinates,
        double? RadiusNm,
        string? CenterFix,
        double? CenterLat,
        double? CenterLon,
        bool RightTurn,
        string? Procedure,
        string Tooltip);
}
