namespace CyvaNia.Shared;

/// <summary>Which edition of the app this build is — the pared-back community one, or the official product.</summary>
public static class Edition
{
    /// <summary>
    /// A compile-time constant, so branches on it are fixed when the build is made.
    /// </summary>
    public const bool IsCommunityBuild = true;

    public const string CommunityPage = "https://www.pilotsite.example/community";

    public const string Name = "Community";

    public static bool IsCommunity => IsCommunityBuild;

    private static volatile bool _noLicence;

    public static bool NoLicence => _noLicence;

    /// <summary>
    /// Has an empty body, so NoLicence keeps its default of false and Changed is never raised from
    /// here.
    /// </summary>
    public static void SetNoLicence(bool value)
    {
    }

    public static event System.Action? Changed;
}
