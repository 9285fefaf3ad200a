// Stand-in for Audit.NET's Audit.Core.EventCreationPolicy (Audit.NET is not served here).
namespace Audit.Core;

public enum EventCreationPolicy
{
    InsertOnEnd,
}
