// Stand-in for Audit.NET's Audit.Core.AuditEvent (Audit.NET is not served here): one audited event, as JSON.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Audit.Core;

public class AuditEvent
{
    public string? EventType { get; set; }

    public AuditTarget? Target { get; set; }

    public DateTime StartDate { get; set; }

    public DateTime? EndDate { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken> CustomFields { get; set; } = new Dictionary<string, JToken>();

    public string ToJson()
    {
        return JsonConvert.SerializeObject(this);
    }

    public static T FromJson<T>(string json) where T : AuditEvent
    {
        return JsonConvert.DeserializeObject<T>(json)!;
    }
}
