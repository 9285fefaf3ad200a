using System;
using JetBrains.Annotations;
using Norrador.Core.Hosting.NorradorTime;

namespace Norrador.Core.Testing;

/// <inheritdoc />
[UsedImplicitly]
public class TestingNorradorTimeService : INorradorTimeService
{
    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="now"></param>
    /// <param name="utcNow"></param>
    public TestingNorradorTimeService(DateTime? now = null, DateTime? utcNow = null)
    {
        // With no argument, Now is midnight of a constant date, so results that depend on it are
        // the same on every run.
        Now = now ?? new DateTime(2022, 1, 19);
    }

    /// <inheritdoc />
    /// <param name="utcDate"></param>
    /// <param name="format"></param>
    public virtual string? AddLocalUtcOffsetToUtcDate(string? utcDate, string format = "dd.MM.yyyy HH:mm")
    {
        // Returns null for any input and format; the other two overloads behave the same way.
        return null;
    }

    /// <inheritdoc />
    /// <param name="utcDate"></param>
    /// <param name="format"></param>
    public virtual string? AddLocalUtcOffsetToUtcDate(DateTime? utcDate, string format = "dd.MM.yyyy HH:mm")
    {
        return null;
    }

    /// <inheritdoc />
    /// <param name="utcDate"></param>
    /// <param name="format"></param>
    public virtual string? AddLocalUtcOffsetToUtcDate(DateTime utcDate, string format = "dd.MM.yyyy HH:mm")
    {
        return null;
    }

    /// <inheritdoc />
    public DateTime Now { get; }

    /// <inheritdoc />
    public virtual TimeSpan GetLocalTimeZoneOffset()
    {
        // default here is TimeSpan.Zero, so callers see a zero local offset.
        return default;
    }

    /// <inheritdoc />
    /// <param name="dateTime"></param>
    public virtual DateTimeOffset AdjustUtcToLocalTimeZone(DateTime dateTime)
    {
        // Returns default(DateTimeOffset), the minimum date with zero offset, whatever dateTime is
        // passed.
        return default;
    }
}
