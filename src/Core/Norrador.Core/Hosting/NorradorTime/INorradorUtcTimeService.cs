/*
 * Gives the current moment as a DateTime and as separate date and time parts.
 */
namespace Norrador.Core.Hosting.NorradorTime;

public interface INorradorUtcTimeService
{
    DateTime CurrentDateTime { get; }

    DateOnly CurrentDate { get; }

    TimeOnly CurrentTime { get; }
}
