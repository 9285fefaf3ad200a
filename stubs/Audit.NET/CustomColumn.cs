// Stand-in for Audit.NET.PostgreSql's CustomColumn (Audit.NET is not served here): an extra column and its value.
using Audit.Core;

namespace Audit.NET.PostgreSql;

public class CustomColumn
{
    public string Name { get; set; } = "";

    public Func<AuditEvent, object> Value { get; set; } = _ => DBNull.Value;
}
