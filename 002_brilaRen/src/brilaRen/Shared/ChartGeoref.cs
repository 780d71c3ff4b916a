using System.Numerics;

namespace brilaRen.Shared;

/// <summary>
/// Georreferenciação manual de cartas: a partir de pares ponto da imagem ↔ coordenada real estima
/// os 4 cantos da carta (2 pontos dão uma semelhança: rotação, escala e posição; mais pontos dão
/// um ajuste afim por mínimos quadrados) e converte coordenadas em pixéis da carta.
/// </summary>
public static class ChartGeoref
{
    /// <summary>Um ponto de referência: onde está na imagem (pixel) e a sua coordenada real.</summary>
    public record RefPoint(double PixelX, double PixelY, double Lon, double Lat);

    /// <summary>Os 4 cantos da imagem da carta, em coordenadas (lon, lat).</summary>
    public record ChartCorners((double Lon, double Lat) TopLeft, (double Lon, double Lat) TopRight,
        (double Lon, double Lat) BottomRight, (double Lon, double Lat) BottomLeft);

    /// <summary>
    /// Estima os 4 cantos de uma imagem de tamanho <paramref name="imageWidth"/>×<paramref name="imageHeight"/> a partir de
    /// pelo menos 2 pontos de referência. Dois pontos dão um ajuste semelhante (rotação + escala + posição);
    /// mais pontos dão um ajuste afim por mínimos quadrados.
    /// </summary>
    public static ChartCorners EstimateCorners(IReadOnlyList<RefPoint> points, double imageWidth, double imageHeight)
    {
        if (points == null || points.Count < 2) throw new ArgumentException("São precisos pelo menos 2 pontos de referência.");
        Func<double, double, (double Lon, double Lat)> map = points.Count == 2
            ? BuildSimilarity(points[0], points[1])
            : BuildAffine(points);

        return new ChartCorners(map(0, 0), map(imageWidth, 0), map(imageWidth, imageHeight), map(0, imageHeight));
    }

    /// <summary>
    /// Ajuste de uma carta «norte para cima»: sem rotação, só escala e posição, por mínimos quadrados
    /// (a longitude é multiplicada pelo coseno da latitude do ponto-âncora para ter a mesma escala que a latitude).
    /// Se a escala resultante não for positiva, os pontos não correspondem a uma carta com o norte para cima.
    /// <paramref name="pivot"/> ≥ 0 ancora o ajuste ao ponto de referência daquele índice;
    /// −1 (omissão) ancora ao baricentro dos pontos.
    /// </summary>
    public static ChartCorners EstimateCornersNorthUp(IReadOnlyList<RefPoint> points, double imageWidth, double imageHeight, int pivot = -1)
    {
        if (points == null || points.Count < 2) throw new ArgumentException("São precisos pelo menos 2 pontos de referência.");

        // With a pivot the fit is anchored at that reference point, so that point maps exactly
        // onto its own coordinate, and the other points only set the scale. An index out of range
        // falls back to the centroid instead of failing.
        double px0, py0, lon0, lat0;                        // o ponto-âncora: a escala aplica-se à volta disto
        if (pivot >= 0 && pivot < points.Count)
        {
            px0 = points[pivot].PixelX; py0 = points[pivot].PixelY;
            lon0 = points[pivot].Lon; lat0 = points[pivot].Lat;
        }
        else
        {
            px0 = 0; py0 = 0; lon0 = 0; lat0 = 0;           // baricentro
            foreach (var rp in points) { px0 += rp.PixelX; py0 += rp.PixelY; lon0 += rp.Lon; lat0 += rp.Lat; }
            px0 /= points.Count; py0 /= points.Count; lon0 /= points.Count; lat0 /= points.Count;
        }
        // Degrees of longitude shrink by cos(lat), so longitude is scaled by it to make one unit
        // equal in both axes. At lat0 = 60 the factor is 0.5. Near the poles the factor goes
        // toward zero, and the later division by cosLat grows without bound.
        var cosLat = Math.Cos(lat0 * Math.PI / 180);

        double a = 0, b = 0;                                // os mínimos quadrados: escala de (x,y) para (lon, lat)
        foreach (var rp in points)
        {
            var x = rp.PixelX - px0;
            var y = -(rp.PixelY - py0);                     // no ecrã o y cresce para baixo; norte é para cima
            var u = (rp.Lon - lon0) * cosLat;               // longitude multiplicada pelo coseno da latitude
            var v = rp.Lat - lat0;
            // Only the unrotated part of the fit is kept, since the slope of v against y and of u
            // against x is forced to be the same. Example: a point at x = 10, y = 0 with u = 0.02
            // adds 0.2 to a and 100 to b, giving s = 0.002 per pixel.
            a += x * u + y * v;
            b += x * x + y * y;
        }
        if (b < 1e-9) throw new ArgumentException("Os pontos de referência coincidem em pixel.");
        // A scale of zero or less means the coordinates grow against the pixel axes. A north-up
        // fit would then mirror or collapse the chart, so the fit is refused.
        if (a <= 0) throw new ArgumentException("Estes pontos não estão com o norte para cima na carta: desliga North up.");
        var s = a / b;

        // Os cantos saem da projeção ajustada.
        return new ChartCorners(
            Proj(0, 0), Proj(imageWidth, 0), Proj(imageWidth, imageHeight), Proj(0, imageHeight));

        (double Lon, double Lat) Proj(double px, double py)
            => (lon0 + s * (px - px0) / cosLat, lat0 - s * (py - py0));
    }

    /// <summary>
    /// A rotação implícita num conjunto de pontos, em graus (positiva no sentido dos ponteiros do relógio).
    /// Devolve 0 com menos de 2 pontos ou quando a rotação não se pode determinar.
    /// </summary>
    public static double ImpliedRotationDeg(IReadOnlyList<RefPoint> points)
    {
        if (points == null || points.Count < 2) return 0;

        // The centroid is taken in the same flipped-y complex form that is used below, so that z
        // is measured from it.
        double lat0 = 0, lon0 = 0; var px0 = System.Numerics.Complex.Zero;
        foreach (var rp in points)
        {
            px0 += new Complex(rp.PixelX, -rp.PixelY); lon0 += rp.Lon; lat0 += rp.Lat;
        }
        px0 /= points.Count; lon0 /= points.Count; lat0 /= points.Count;
        var cosLat = Math.Cos(lat0 * Math.PI / 180);

        // os mínimos quadrados em forma complexa: z (à volta do centróide) para ((lon−lon0)·cosLat, lat−lat0)
        var sum = System.Numerics.Complex.Zero; double den = 0;
        foreach (var rp in points)
        {
            var z = new Complex(rp.PixelX, -rp.PixelY) - px0;
            var w = new Complex((rp.Lon - lon0) * cosLat, rp.Lat - lat0);
            // conj(z)·w summed over the points, divided by Σ|z|², is the least-squares complex
            // factor m in w ≈ m·z. Its phase is the rotation, and den only rescales it, so the
            // phase alone needs sum.
            sum += Complex.Conjugate(z) * w;
            den += z.Magnitude * z.Magnitude;
        }
        // With a zero sum the phase would be meaningless, so the result is reported as "no
        // rotation".
        if (den < 1e-9 || sum == Complex.Zero) return 0;
        // a fase é positiva no sentido contrário aos ponteiros do relógio; devolve-se o simétrico.
        return -sum.Phase * 180 / Math.PI;
    }

    /// <summary>
    /// Inversa: a posição de uma coordenada na imagem da carta (em pixéis), pelo ajuste afim definido
    /// pelos cantos de cima à esquerda, de cima à direita e de baixo à esquerda.
    /// <c>null</c> se os cantos forem degenerados.
    /// </summary>
    public static (double X, double Y)? GeoToPixel(ChartCorners c, double imageWidth, double imageHeight,
        double lon, double lat)
    {
        // eixos da carta em coordenadas: (a, b) = TR − TL, (d, e) = BL − TL.
        var a = c.TopRight.Lon - c.TopLeft.Lon;
        var b = c.TopRight.Lat - c.TopLeft.Lat;
        var d = c.BottomLeft.Lon - c.TopLeft.Lon;
        var e = c.BottomLeft.Lat - c.TopLeft.Lat;
        // This uses only TL, TR and BL, so BR is implied as TR + BL − TL. A BR that disagrees with
        // this has no effect on the result.
        var det = a * e - d * b;
        if (Math.Abs(det) < 1e-15) return null;

        var g = lon - c.TopLeft.Lon;
        var h = lat - c.TopLeft.Lat;
        // Cramer's rule on g = a·fx + d·fy and h = b·fx + e·fy. Points outside the chart give
        // fractions outside 0..1, and these are returned as they are.
        var fx = (g * e - d * h) / det;        // fração da largura da carta
        var fy = (a * h - g * b) / det;        // fração da altura da carta
        return (fx * imageWidth, fy * imageHeight);
    }

    /// <summary>
    /// Semelhança a partir de dois pontos: rotação, escala uniforme e posição que levam os dois pixéis
    /// exactamente às duas coordenadas.
    /// </summary>
    static Func<double, double, (double Lon, double Lat)> BuildSimilarity(RefPoint p1, RefPoint p2)
    {
        // Both points share the cosine of p1's latitude. Over a chart-sized span the difference
        // from p2's latitude is ignored.
        var cosLat = Math.Cos(p1.Lat * Math.PI / 180);
        Complex A(double lon, double lat) => new((lon - p1.Lon) * cosLat, lat - p1.Lat);

        // O ponto da imagem como número complexo, com o y invertido (norte para cima).
        Complex Z(double px, double py) => new(px, -py);
        var z1 = Z(p1.PixelX, p1.PixelY); var z2 = Z(p2.PixelX, p2.PixelY);
        // If the two pixels are equal, z2 − z1 would be zero and the division below would fail, so
        // this case is rejected first.
        if (z1 == z2) throw new ArgumentException("Os dois pontos de referência coincidem em pixel.");

        var w1 = A(p1.Lon, p1.Lat); var w2 = A(p2.Lon, p2.Lat);
        // The complex ratio m carries rotation and scale at once, and t is chosen so that z1 maps
        // exactly to w1. Since w1 is 0 here, t = −m·z1.
        var m = (w2 - w1) / (z2 - z1);
        var t = w1 - m * z1;

        return (px, py) =>
        {
            var p = m * Z(px, py) + t;
            return (p1.Lon + p.Real / cosLat, p1.Lat + p.Imaginary);
        };
    }

    /// <summary>Ajuste afim por mínimos quadrados para três ou mais pontos.</summary>
    static Func<double, double, (double Lon, double Lat)> BuildAffine(IReadOnlyList<RefPoint> points)
    {
        // afim: lon = a·x + b·y + c; lat = d·x + e·y + f — equações normais dos mínimos quadrados.
        var n = points.Count;
        // Pixels are used without centring, so large pixel values make these sums grow
        // quadratically. Near-degenerate layouts then hit the determinant threshold below.
        double sx = 0, sy = 0, sxx = 0, syy = 0, sxy = 0, slon = 0, slat = 0, sxlon = 0, sylon = 0, sxlat = 0, sylat = 0;
        foreach (var p in points)
        {
            sx += p.PixelX; sy += p.PixelY; sxx += p.PixelX * p.PixelX; syy += p.PixelY * p.PixelY; sxy += p.PixelX * p.PixelY;
            slon += p.Lon; slat += p.Lat; sxlon += p.PixelX * p.Lon; sylon += p.PixelY * p.Lon;
            sxlat += p.PixelX * p.Lat; sylat += p.PixelY * p.Lat;
        }

        // The normal-equation matrix XᵀX for rows (x, y, 1) is shared by both solves. Only the
        // right-hand side changes between longitude and latitude.
        var mat = new[,] { { sxx, sxy, sx }, { sxy, syy, sy }, { sx, sy, n } };
        var (a, b, c) = SolveLinear3(mat, [sxlon, sylon, slon]);
        var (d, e, f) = SolveLinear3(mat, [sxlat, sylat, slat]);
        return (px, py) => (a * px + b * py + c, d * px + e * py + f);
    }

    static (double, double, double) SolveLinear3(double[,] a, double[] rhs)
    {
        var det = Det3(a);
        // A determinant near zero means the points lie on one line. The threshold is absolute, not
        // relative to how large the sums are.
        if (Math.Abs(det) < 1e-9) throw new ArgumentException("Pontos colineares (ou quase) — não é possível ajustar um afim. Usa pontos não alinhados, ou apenas 2 pontos.");
        // This is Cramer's rule: each unknown is the determinant with that column replaced by rhs,
        // divided by det.
        return (Det3(ReplaceCol(a, 0, rhs)) / det, Det3(ReplaceCol(a, 1, rhs)) / det, Det3(ReplaceCol(a, 2, rhs)) / det);
    }

    static double Det3(double[,] m)
        => m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
         - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
         + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);

    static double[,] ReplaceCol(double[,] m, int col, double[] vals)
    {
        // The input is cloned so that the shared matrix stays unchanged across the three column
        // replacements and the second solve.
        var r = (double[,])m.Clone();
        for (var i = 0; i < 3; i++) r[i, col] = vals[i];
        return r;
    }

}

/// <summary>Os cantos da georreferência manual de uma carta, para transferência.</summary>
public class ChartGeorefCornersDto
{
    public string ChartUrl { get; set; } = "";
    public double TopLeftLon { get; set; }
    public double TopLeftLat { get; set; }
    public double TopRightLon { get; set; }
    public double TopRightLat { get; set; }
    public double BottomRightLon { get; set; }
    public double BottomRightLat { get; set; }
    public double BottomLeftLon { get; set; }
    public double BottomLeftLat { get; set; }

    /// <summary>
    /// The DTO flattens the corners into eight numbers. ToCorners rebuilds them in the same TL, TR,
    /// BR, BL order.
    /// </summary>
    public static ChartGeorefCornersDto From(string chartUrl, ChartGeoref.ChartCorners c) => new()
    {
        ChartUrl = chartUrl,
        TopLeftLon = c.TopLeft.Lon, TopLeftLat = c.TopLeft.Lat, TopRightLon = c.TopRight.Lon, TopRightLat = c.TopRight.Lat,
        BottomRightLon = c.BottomRight.Lon, BottomRightLat = c.BottomRight.Lat, BottomLeftLon = c.BottomLeft.Lon, BottomLeftLat = c.BottomLeft.Lat
    };

    public ChartGeoref.ChartCorners ToCorners()
        => new((TopLeftLon, TopLeftLat), (TopRightLon, TopRightLat), (BottomRightLon, BottomRightLat), (BottomLeftLon, BottomLeftLat));
}

/// <summary>A informação de uma carta, para transferência.</summary>
public class ChartInfoDto
{
    public string ChartUrl { get; set; } = "";
    public string Approach { get; set; } = "";
    public string Tower { get; set; } = "";
    public string Atis { get; set; } = "";
    public string MinimumsJson { get; set; } = "";       // os mínimos (JSON), ou ""
    public string DmeTableJson { get; set; } = "";       // a tabela DME (JSON), ou ""
    public string Georeference { get; set; } = "";       // a georreferência gravada, ou ""
}
