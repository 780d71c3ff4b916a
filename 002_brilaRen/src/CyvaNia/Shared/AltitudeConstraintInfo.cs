namespace CyvaNia.Shared;

/// <summary>Decoded altitude restriction.</summary>
public class AltitudeConstraintInfo
{
    /// <summary>Restriction class.</summary>
    public AltitudeRestrictionType RestrictionType { get; set; }

    /// <summary>Lower bound in feet, or <see langword="null"/> when the restriction has no lower bound.</summary>
    public double? MinAltitude { get; set; }

    /// <summary>Upper bound in feet, or <see langword="null"/> when the restriction has no upper bound.</summary>
    public double? MaxAltitude { get; set; }

    /// <summary>Glide-slope altitude in feet.</summary>
    public double? GlideSlopeAltitude { get; set; }

    /// <summary>Display fragment for the restriction.</summary>
    public string Symbol { get; set; } = "";

    /// <summary>Compact restriction code.</summary>
    public string Code { get; set; }
}
