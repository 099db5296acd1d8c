namespace AlvoVia.Linux.License;

/// <summary>
/// Error is set only when Ok is false.
/// </summary>
public sealed record ActivationResult(bool Ok, string? AgentJwt, string? FirmName, string? Error);
