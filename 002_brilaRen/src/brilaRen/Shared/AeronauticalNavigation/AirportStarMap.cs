using System;
using System.Collections.Generic;
using System.Linq;

namespace brilaRen.Shared.AeronauticalNavigation;

/// <summary>
/// Container para agrupar todas as STARs válidas de um aeroporto,
/// já devidamente hierarquizadas em suas árvores individuais e coloridas de forma distinta.
/// </summary>
public class AirportStarMap
{
    /// <summary>
    /// Holds the ICAO code passed to BuildAllAirportStars, even when no rows are given and Stars
    /// stays empty.
    /// </summary>
    public string AirportIcao { get; set; }
    /// <summary>
    /// One tree per distinct trimmed identifier, in ordinal-sorted name order, so colour assignment
    /// is stable for the same input.
    /// </summary>
    public List<StarTree> Stars { get; set; } = new List<StarTree>();
}

public static class AirportStarMapRenderer
{
    // Paleta de cores vibrantes para STARs no modo escuro
    private static readonly string[] StarColorPalette = new string[]
    {
        "#00BCFF", // Ciano Claro
        "#FF00FF", // Magenta
        "#FFC800", // Amarelo Âmbar
        "#00FF66", // Verde Esmeralda
        "#A066FF", // Roxo Violeta
        "#FF5555", // Vermelho Claro
        "#00E5FF", // Ciano Neon
        "#FF8800"  // Laranja Vívido
    };

    /// <summary>
    /// Agrupa todos os dados brutos do banco de dados de um aeroporto por suas STARs,
    /// constrói a árvore de cada uma e aplica um estilo gráfico distinto por STAR.
    /// </summary>
    public static AirportStarMap BuildAllAirportStars(string airportIcao, List<RawStarRow> allAirportStarRows)
    {
        // A null or empty row list yields a map with only the airport code and no STARs, never
        // null.
        var map = new AirportStarMap { AirportIcao = airportIcao };

        if (allAirportStarRows == null || allAirportStarRows.Count == 0)
            return map;

        // Agrupamos os dados por STAR Name/Approach Identifier
        var starGroups = allAirportStarRows
            .Where(r => !string.IsNullOrEmpty(r.SIDSTARApproachIdentifier))
            .GroupBy(r => r.SIDSTARApproachIdentifier.Trim())
            .OrderBy(g => g.Key);

        // Advances once per STAR, so the ninth STAR wraps back to the first palette colour (8 % 8
        // = 0).
        int colorIndex = 0;

        foreach (var group in starGroups)
        {
            string starName = group.Key;
            // Identifiers are trimmed before grouping, so "ABC1 " and "ABC1" fall in the same
            // STAR; rows with null or empty identifiers were dropped.
            List<RawStarRow> rows = group.ToList();

            // Constrói a árvore para esta STAR individual
            var starTree = StarTreeBuilder.BuildStarTree(starName, rows, true);

            // Atribui a cor da paleta (círculo/loop)
            string nodeColor = StarColorPalette[colorIndex % StarColorPalette.Length];
            // Colour is applied after the tree is built, overwriting any style the builder may
            // have set.
            ApplyColorStyleToStarTree(starTree, nodeColor);

            map.Stars.Add(starTree);
            colorIndex++;
        }

        return map;
    }

    /// <summary>
    /// Every part of one STAR shares the colour; only thickness and dashing tell the common route
    /// (3.0 solid) from transitions (2.0 dashed).
    /// </summary>
    private static void ApplyColorStyleToStarTree(StarTree starTree, string primaryColor)
    {
        // Tronco Comum (Common Route) recebe a cor sólida principal
        if (starTree.CommonRoute != null && starTree.CommonRoute.Waypoints.Count > 0)
        {
            // An empty common route keeps whatever style it had, since it draws nothing.
            starTree.CommonRoute.HexColor = primaryColor;
            starTree.CommonRoute.LineThickness = 3.0;
            starTree.CommonRoute.IsDashed = false;
        }
        
        // Transições en-route recebem a mesma cor, sendo destacadas com tracejado (dashed)
        foreach (var branch in starTree.EnrouteBranches)
        {
            branch.HexColor = primaryColor;
            branch.LineThickness = 2.0;
            branch.IsDashed = true;
        }
        
        // Transições de pista recebem a mesma cor e tracejado
        foreach (var runwayBranch in starTree.RunwayBranches)
        {
            runwayBranch.HexColor = primaryColor;
            runwayBranch.LineThickness = 2.0;
            runwayBranch.IsDashed = true;
        }
    }
}
