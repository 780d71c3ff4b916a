namespace brilaRen.Shared;
public enum BranchType
{
    /// <summary>
    /// Explicit values keep stored or serialized branch types stable if members are reordered.
    /// </summary>
    EnrouteTransition = 0, // Transições en-route (há cruzamento a jusante no tronco comum)
    CommonRoute = 1,      // Tronco Comum (Common Route)
    RunwayTransition = 2  // Transições de Pista (há cruzamento a montante no tronco comum)
}
