using System;
using System.Collections.Generic;
using System.Linq;
using CyvaNia.Shared;

namespace brilaRen.Shared.AeronauticalNavigation;

/// <summary>
/// Reconstrói as polilinhas físicas de STARs e Approaches seguindo as regras de processamento ARINC 424.
/// Suporta geometria RF (Radius to Fix), deduplicação de fixos e cálculo de transição STAR <-> Approach.
/// </summary>
public class RenderablePolyline
{
    public string Name { get; set; }
    public List<PlaceMark> Points { get; set; } = new();
    public string ColorHex { get; set; }
    public double LineThickness { get; set; }
    public bool IsDashed { get; set; }
    public bool HasDiscontinuity { get; set; }
    public string StatusMessage { get; set; }
}

public class CompleteLinkedProcedure
{
    public RenderablePolyline MainFlightPath { get; set; }     // STAR + Approach legs linked
    public RenderablePolyline MissedApproachPath { get; set; } // Missed approach geometry
}

public static class ArincProcedureEngine
{
    // Raio terrestre médio aproximado em Milhas Náuticas (NM)
    private const double EarthRadiusNM = 3440.065;
    
    // Limite de proximidade para conectar dois fixos no mesmo ponto físico (aprox. 0.1 NM ≈ 185 metros)
    private const double ExactJoinNM = 0.1;
    
    // Limite de proximidade para uma transição engenheirada contínua (ex: 2.5 NM)
    private const double SoftJoinNM = 2.5;

    /// <summary>
    /// Constrói a geometria de uma árvore individual (STAR ou Proc de Aproximação) aplicando as regras RF.
    /// </summary>
    public static RenderablePolyline BuildProcedurePolyline(List<PlaceMark> rawRows, string name, string colorHex = "#FF00FF", double thickness = 2.5)
    {
        // The empty-input return still carries name, colour and thickness, so callers always get a
        // styled polyline.
        var polyline = new RenderablePolyline
        {
            Name = name,
            ColorHex = colorHex,
            LineThickness = thickness
        };

        if (rawRows == null || rawRows.Count == 0) return polyline;

        // 1. Remove duplicatas reais mantendo a ordem original
        var cleanWaypoints = RemoveDuplicateNodes(rawRows);

        // 2. Expande os setores de giro RF usando a tangente ortodrômica real
        var path = ExpandRfArcs(cleanWaypoints);

        // Order matters: duplicates are merged first so an RF flag copied onto a kept node is seen
        // by the arc expansion.
        polyline.Points = path;
        return polyline;
    }

    /// <summary>
    /// Aplica as regras de junção de STAR + Final Approach para gerar a rota de vôo contínua completa e normalizada.
    /// Tráfego deve ser ordenado da ponta distante para o destino (RNWY).
    /// </summary>
    public static CompleteLinkedProcedure LinkStarToApproach(List<PlaceMark> starRows, List<PlaceMark> approachRows)
    {
        var result = new CompleteLinkedProcedure();

        // Compila STAR e Approach (excluindo legs de Missed Approach da unificação principal)
        var starPath = BuildProcedurePolyline(starRows, "STAR", "#00BCFF", SoftJoinNM);
        // Missed-approach rows are split off by flag, keeping their relative order, and never
        // joined to the main path.
        var finalApproachOnlyRows = approachRows.Where(w => !w.IsMissedApproach).ToList();
        var missedApproachRows = approachRows.Where(w => w.IsMissedApproach).ToList();

        var finalApproachPath = BuildProcedurePolyline(finalApproachOnlyRows, "Approach", "#FF00FF", 3.0);
        var missedApproachPath = BuildProcedurePolyline(missedApproachRows, "Missed Approach", "#FF0000", 2.0);
        missedApproachPath.IsDashed = true;

        // Concatena com regras de junção sequencial limpa
        var combinedPoints = new List<PlaceMark>();
        combinedPoints.AddRange(starPath.Points);

        bool hasDiscontinuity = false;
        // An empty STAR still leaves the approach points to be added unchanged, with no join test.
        string statusMessage = starPath.Points.Count == 0 ? "No STAR points to link." : "";

        if (finalApproachPath.Points.Count > 0)
        {
            // Points are mutated in place here, so flags and altitude written below land on the
            // shared PlaceMark objects.
            var lastStarNode = combinedPoints.LastOrDefault();
            var firstAppNode = finalApproachPath.Points.First();

            if (lastStarNode != null)
            {
                // Calcula a distância ortodrômica real entre o último fixo físico da STAR e o primeiro da Approach
                double distNM = CalculateDistanceNM(lastStarNode.Latitude, lastStarNode.Longitude, firstAppNode.Latitude, firstAppNode.Longitude);

                // Se forem os mesmos (IAF coincidente com fixo final da STAR ou distância ultra curta)
                if (lastStarNode.Name.Equals(firstAppNode.Name, StringComparison.OrdinalIgnoreCase) || distNM < ExactJoinNM)
                {
                    // Faz a ponte sem repetir o mesmo ponto físico duplicado na tela
                    if (firstAppNode.IsRfLeg) lastStarNode.IsRfLeg = true;
                    // Altitude 0 is treated as unknown and filled from the approach's first fix.
                    if (lastStarNode.Altitude == 0) lastStarNode.Altitude = firstAppNode.Altitude;
                    
                    // Concatena mantendo apenas os waypoints seguintes da aproximação
                    combinedPoints.AddRange(finalApproachPath.Points.Skip(1));
                    statusMessage = $"Conexão perfeita no fixo: {lastStarNode.Name} ✅";
                }
                else
                {
                    // Valida se houve descontinuidade marcada no ARINC (Manual/Heading fixo fix to fix) ou distância acima do limite de junção
                    bool isDiscontinuous = (lastStarNode.PathAndTermination == "FM" || lastStarNode.PathAndTermination == "VM") || distNM > SoftJoinNM;

                    if (isDiscontinuous)
                    {
                        hasDiscontinuity = true;
                        firstAppNode.IsDiscontinuous = true;
                        firstAppNode.IsDiscontinuousSegment = true;
                        combinedPoints.AddRange(finalApproachPath.Points);
                        statusMessage = $"⚠️ Descontinuidade de rota: {lastStarNode.Name} → {firstAppNode.Name} ({distNM:F1} NM). Requer vetoramento ATC.";
                    }
                    else
                    {
                        // Transição direta engenheirada comum
                        combinedPoints.AddRange(finalApproachPath.Points);
                        statusMessage = $"Transição direta entre {lastStarNode.Name} e {firstAppNode.Name} ({distNM:F1} NM).";
                    }
                }
            }
            else
            {
                combinedPoints.AddRange(finalApproachPath.Points);
            }
        }

        // Recalcula as distâncias cumulativas ao longo de toda a rota contínua (along-track)
        CalculateAlongTrackDistances(combinedPoints);

        result.MainFlightPath = new RenderablePolyline
        {
            Name = "Main Flight Path",
            Points = combinedPoints,
            ColorHex = "#00FF66", // Verde esmeralda brilhante
            LineThickness = 3.0,
            HasDiscontinuity = hasDiscontinuity,
            StatusMessage = statusMessage
        };

        result.MissedApproachPath = missedApproachPath;

        return result;
    }

    // --- MÉTODOS MATEMÁTICOS AERONÁUTICOS INTERNOS ---

    private static List<PlaceMark> RemoveDuplicateNodes(List<PlaceMark> waypoints)
    {
        var cleanPath = new List<PlaceMark>();

        foreach (var current in waypoints)
        {
            if (cleanPath.Count == 0)
            {
                cleanPath.Add(current);
                continue;
            }

            var lastNode = cleanPath.Last();
            
            double lat1 = lastNode.Latitude, lon1 = lastNode.Longitude;
            double lat2 = current.Latitude, lon2 = current.Longitude;

            // Se estiverem na mesma coordenada (mesmo ponto físico, independente do nome)
            if (Math.Abs(lat1 - lat2) < 0.00005 && Math.Abs(lon1 - lon2) < 0.00005)
            {
                // Atualiza as instruções do ponto existente (ex: copia a flag RF do atributo Path and Term)
                if (current.IsRfLeg) lastNode.PathAndTermination = "RF";
                if (lastNode.Altitude == 0) lastNode.Altitude = current.Altitude;
            }
            else
            {
                cleanPath.Add(current);
            }
        }

        return cleanPath;
    }

    /// <summary>
    /// An RF leg at index 0 has no previous fix, so it is added as a plain point.
    /// </summary>
    private static List<PlaceMark> ExpandRfArcs(List<PlaceMark> waypoints, int rfSubSegments = 25)
    {
        var generatedPath = new List<PlaceMark>();

        for (int i = 0; i < waypoints.Count; i++)
        {
            var current = waypoints[i];
            
            if (i > 0 && current.IsRfLeg)
            {
                var prev = waypoints[i - 1];
                // The arc replaces the RF fix itself: the last generated point sits on the arc and
                // carries the fix's name.
                var arcPoints = GenerateRfArcPoints(prev, current, rfSubSegments);
                generatedPath.AddRange(arcPoints);
            }
            else
            {
                generatedPath.Add(current);
            }
        }

        return generatedPath;
    }

    private static List<PlaceMark> GenerateRfArcPoints(PlaceMark start, PlaceMark end, int steps)
    {
        var arcPoints = new List<PlaceMark>();

        // Start bearing and radius are measured from the arc centre to the previous fix, so the
        // arc ends on the radius of the start, not necessarily on the end fix.
        double bearingStart = CalculateBearing(end.CenterLatitude, end.CenterLongitude, start.Latitude, start.Longitude);
        double bearingEnd = CalculateBearing(end.CenterLatitude, end.CenterLongitude, end.Latitude, end.Longitude);
        double radiusNM = CalculateDistanceNM(end.CenterLatitude, end.CenterLongitude, start.Latitude, start.Longitude);

        double arcDelta = bearingEnd - bearingStart;

        // Forces sweep direction: a right turn always sweeps clockwise (positive delta) and a left
        // turn counter-clockwise, e.g. 350° to 10° right gives +20°, left gives -340°.
        if (end.IsRightTurn && arcDelta < 0) arcDelta += 360;
        if (!end.IsRightTurn && arcDelta > 0) arcDelta -= 360;

        // Starts at step 1 because the start fix is already in the path; with 25 steps there are
        // 24 intermediate points plus the end.
        for (int step = 1; step <= steps; step++)
        {
            double fraction = (double)step / steps;
            double currentBearing = bearingStart + (arcDelta * fraction);

            var pt = CalculateRadialDestination(end.CenterLatitude, end.CenterLongitude, radiusNM, currentBearing);

            arcPoints.Add(new PlaceMark
            {
                Name = step == steps ? end.Name : $"{end.Name}_arc_{step}",
                Latitude = pt.lat,
                Longitude = pt.lon,
                Altitude = (int)Math.Round(start.Altitude + (end.Altitude - start.Altitude) * fraction),
                PathAndTermination = step == steps ? "RF" : "TF"
            });
        }

        return arcPoints;
    }

    /// <summary>
    /// Distances are rounded to 0.01 NM per point, but the running sum stays unrounded to avoid
    /// drift.
    /// </summary>
    public static void CalculateAlongTrackDistances(List<PlaceMark> path)
    {
        if (path == null || path.Count == 0) return;

        double accumulatedDist = 0;
        path[path.Count - 1].distance = 0;

        for (int i = path.Count - 2; i >= 0; i--)
        {
            double legDist = CalculateDistanceNM(
                path[i].Latitude, path[i].Longitude,
                path[i + 1].Latitude, path[i + 1].Longitude
            );

            accumulatedDist += legDist;
            path[i].distance = Math.Round(accumulatedDist, 2);
        }
    }

    /// <summary>
    /// Haversine great-circle distance on a sphere of 3440.065 NM; inputs are in degrees.
    /// </summary>
    public static double CalculateDistanceNM(double lat1, double lon1, double lat2, double lon2)
    {
        double dLat = (lat2 - lat1) * (Math.PI / 180.0);
        double dLon = (lon2 - lon1) * (Math.PI / 180.0);

        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                   Math.Cos(lat1 * (Math.PI / 180.0)) * Math.Cos(lat2 * (Math.PI / 180.0)) *
                   Math.Sin(dLon / 2) * Math.Sin(dLon / 2);

        double c = 2 * Math.Asin(Math.Sqrt(a));
        return EarthRadiusNM * c;
    }

    private static double CalculateBearing(double lat1, double lon1, double lat2, double lon2)
    {
        double phi1 = lat1 * (Math.PI / 180.0);
        double phi2 = lat2 * (Math.PI / 180.0);
        double dLon = (lon2 - lon1) * (Math.PI / 180.0);

        double y = Math.Sin(dLon) * Math.Cos(phi2);
        double x = Math.Cos(phi1) * Math.Sin(phi2) - Math.Sin(phi1) * Math.Cos(phi2) * Math.Cos(dLon);

        // Atan2 gives -180..180; adding 360 and taking the remainder maps it to 0..360.
        return (Math.Atan2(y, x) * (180.0 / Math.PI) + 360.0) % 360.0;
    }

    /// <summary>
    /// Spherical direct problem; the returned longitude is not wrapped and can leave -180..180 near
    /// the antimeridian.
    /// </summary>
    private static (double lat, double lon) CalculateRadialDestination(double lat, double lon, double distanceNM, double bearingDegrees)
    {
        double angularDistance = distanceNM / EarthRadiusNM;
        double bearing = bearingDegrees * (Math.PI / 180.0);

        double phi1 = lat * (Math.PI / 180.0);
        double lambda1 = lon * (Math.PI / 180.0);

        double phi2 = Math.Asin(Math.Sin(phi1) * Math.Cos(angularDistance) + Math.Cos(phi1) * Math.Sin(angularDistance) * Math.Cos(bearing));
        double lambda2 = lambda1 + Math.Atan2(Math.Sin(bearing) * Math.Sin(angularDistance) * Math.Cos(phi1), Math.Cos(angularDistance) - Math.Sin(phi1) * Math.Sin(phi2));

        return (phi2 * (180.0 / Math.PI), lambda2 * (180.0 / Math.PI));
    }
}
