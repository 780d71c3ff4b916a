namespace CyvaNiaBlazorClient.Services;

/// <summary>
/// A preventive light's colour. Order matters: states above NotReached are real readings, and of
/// several the highest wins, so Red outranks Yellow and Yellow outranks Green.
/// </summary>
public enum LightState { NoData, NotReached, Green, Yellow, Red }

/// <summary>Where the flight is, in flight order; a rule's Context names one of these.</summary>
public enum FlightContext { BeforeTakeoff, Airborne, Descending, AfterLanding }
