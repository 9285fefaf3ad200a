// Stand-in for Audit.NET's Audit.Core.AuditScope (Audit.NET is not served here): takes the target's value when it is
// created and again when it is disposed, then hands the event to the data provider (insert on end).
using Newtonsoft.Json.Linq;

namespace Audit.Core;

public sealed class AuditScope : IAsyncDisposable
{
    private readonly AuditScopeConfigurator _configurator;
    private readonly CancellationToken _cancellationToken;

    private AuditScope(AuditScopeConfigurator configurator, CancellationToken cancellationToken)
    {
        _configurator = configurator;
        _cancellationToken = cancellationToken;
        Event.StartDate = DateTime.UtcNow;

        if (configurator.TargetGetter != null)
        {
            var target = configurator.TargetGetter();
            Event.Target = new AuditTarget { Type = target.GetType().Name, Old = JToken.FromObject(target) };
        }
    }

    private AuditEvent Event => _configurator.Event;

    public static Task<AuditScope> CreateAsync(Action<AuditScopeConfigurator> configure, CancellationToken cancellationToken = default)
    {
        var configurator = new AuditScopeConfigurator();
        configure(configurator);

        return Task.FromResult(new AuditScope(configurator, cancellationToken));
    }

    public async ValueTask DisposeAsync()
    {
        Event.EndDate = DateTime.UtcNow;

        if (_configurator.TargetGetter != null)
        {
            Event.Target!.New = JToken.FromObject(_configurator.TargetGetter());
        }

        if (_configurator.Provider != null)
        {
            await _configurator.Provider.InsertEventAsync(Event, _cancellationToken).ConfigureAwait(false);
        }
    }
}
