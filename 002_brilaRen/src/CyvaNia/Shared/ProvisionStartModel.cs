// Model for provision start request
namespace CyvaNia.Shared;

/// <summary>
/// Positional record; all five values are required strings at construction.
/// </summary>
public record ProvisionStartModel(string AccountName, string ResourceGroup, string Location, string PricingTier, string Kind);
