// Stand-in for Audit.NET's Audit.Core.AuditTarget (Audit.NET is not served here): the audited object before and after.
using Newtonsoft.Json.Linq;

namespace Audit.Core;

public class AuditTarget
{
    public string? Type { get; set; }

    public JToken? Old { get; set; }

    public JToken? New { get; set; }
}
