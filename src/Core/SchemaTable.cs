/*
 * Plain data holders for a table's shape: its name, its columns with type text and nullability,
 * and foreign keys that link a local column to a referenced table and column.
 */
namespace AlvoVia.Linux.Core;

public sealed class SchemaTable
{
    public string Name { get; set; } = string.Empty;
    public List<SchemaColumn> Columns { get; set; } = new();
    public List<SchemaForeignKey> ForeignKeys { get; set; } = new();
}

public sealed class SchemaColumn
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public bool Nullable { get; set; }
}

public sealed class SchemaForeignKey
{
    public string Column { get; set; } = string.Empty;
    public string RefTable { get; set; } = string.Empty;
    public string RefColumn { get; set; } = string.Empty;
}
