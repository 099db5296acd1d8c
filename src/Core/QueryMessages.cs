namespace AlvoVia.Linux.Core;

/// <summary>
/// Relay'den gelen query_request. Parameters, {{NAME::type}} yer tutucularının değerleridir.
/// </summary>
public sealed class QueryRequest
{
    public string QueryId { get; set; } = string.Empty;
    public string QueryText { get; set; } = string.Empty;
    public string ConnectionProfile { get; set; } = string.Empty;
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 500;
    public Dictionary<string, object>? Parameters { get; set; }
}

/// <summary>
/// TotalSent is cumulative over the stream; the last chunk has IsDone set.
/// </summary>
public sealed class QueryChunk
{
    public string QueryId { get; set; } = string.Empty;
    public int ChunkIndex { get; set; }
    public bool IsDone { get; set; }
    public List<Dictionary<string, object?>> Rows { get; set; } = new();
    public int TotalSent { get; set; }
}

/// <summary>
/// Only the category and an opaque id leave the agent; the detail stays in the local log.
/// </summary>
public sealed class QueryError
{
    public string QueryId { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string OpaqueId { get; set; } = string.Empty;
}
