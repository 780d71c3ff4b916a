/*
 * ProvisionStatusDto pairs a state with a nullable ProvisionResponseDto result and error.
 */
namespace CyvaNia.Shared;

public record ProvisionResponseDto(string PrimaryKey, string SecondaryKey, string ResourceGroup, string AccountName);
public record ProvisionStatusDto(string State, ProvisionResponseDto? Result, string? Error);
