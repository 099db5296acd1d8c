/*
 * Immutable record holding optional per-feature quotas, an AI switch, optional expiry, trial flag
 * and grace day count.
 */
namespace AlvoVia.Linux.License;

public sealed record LicenseLimits(
    int? MaxUsers,
    int? MaxAgents,
    int? MaxReports,
    int? MaxAiRequestsMonthly,
    bool AiEnabled,
    DateTime? ExpiresAt,
    bool IsTrial,
    int GraceDays);
