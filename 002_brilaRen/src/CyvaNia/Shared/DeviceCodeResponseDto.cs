/*
 * Immutable record pairing a request identifier with a message string.
 */
namespace CyvaNia.Shared;

public record DeviceCodeResponseDto(string RequestId, string Message);
