/*
 * Fixed UTC clock for tests. The date and optional time given at construction are stored
 * unchanged, and CurrentDateTime combines them into a DateTime whose Kind is Utc.
 */
using System;
using Norrador.Core.Hosting.NorradorTime;

namespace Norrador.Core.Testing;

/// <inheritdoc />
public class TestingNorradorUtcTimeService : INorradorUtcTimeService
{
    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="date"></param>
    /// <param name="time"></param>
    public TestingNorradorUtcTimeService(
        DateOnly date,
        TimeOnly? time = null)
    {
        CurrentDate = date;
        // A missing time becomes midnight, so a date alone gives a CurrentDateTime of 00:00:00 on
        // that date.
        CurrentTime = time ?? TimeOnly.MinValue;
    }

    /// <inheritdoc />
    public DateTime CurrentDateTime => CurrentDate.ToDateTime(CurrentTime, DateTimeKind.Utc);
    
    /// <inheritdoc />
    public DateOnly CurrentDate { get; }
    
    /// <inheritdoc />
    public TimeOnly CurrentTime { get; }
}
