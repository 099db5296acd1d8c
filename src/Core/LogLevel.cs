/*
 * Four log severities, ordered from Debug (0) up to Error (3).
 */
namespace AlvoVia.Linux.Core;

public enum LogLevel { Debug, Info, Warn, Error }
