/*
 * Declares time helpers: the current time, the local zone offset, and shifting UTC to local. It
 * also formats a UTC date plus the local offset as text, by default as day.month.year
 * hours:minutes.
 */
namespace Norrador.Core.Hosting.NorradorTime;

public interface INorradorTimeService
{
    string? AddLocalUtcOffsetToUtcDate(string? utcDate, string format = "dd.MM.yyyy HH:mm");

    string? AddLocalUtcOffsetToUtcDate(DateTime? utcDate, string format = "dd.MM.yyyy HH:mm");

    string? AddLocalUtcOffsetToUtcDate(DateTime utcDate, string format = "dd.MM.yyyy HH:mm");

    DateTime Now { get; }

    TimeSpan GetLocalTimeZoneOffset();

    DateTimeOffset AdjustUtcToLocalTimeZone(DateTime dateTime);
}
