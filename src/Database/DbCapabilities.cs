/*
 * Immutable record that compares by value, reporting read and write ability plus driver and detail
 * text.
 */
namespace AlvoVia.Linux.Database;

public sealed record DbCapabilities(bool CanRead, bool CanWrite, string Driver, string Detail);
