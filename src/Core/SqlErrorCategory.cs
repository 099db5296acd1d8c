/*
 * Six categories for classifying SQL failures, ending with Unknown.
 */
namespace AlvoVia.Linux.Core;

public enum SqlErrorCategory
{
    Connection,
    Syntax,
    Permission,
    Timeout,
    Cancelled,
    Unknown,
}
