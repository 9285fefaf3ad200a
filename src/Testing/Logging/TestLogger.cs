/*
 * Writes each log entry to xUnit test output as its level and formatted message, followed by the
 * exception text when there is one.
 */
using Microsoft.Extensions.Logging;
using Xunit.Abstractions;

namespace Norrador.Core.Testing;

public class TestLogger : ILogger
{
    private readonly ITestOutputHelper _outputHelper;

    public TestLogger(ITestOutputHelper outputHelper)
    {
        _outputHelper = outputHelper;
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        _outputHelper.WriteLine($"{logLevel}: {formatter(state, exception)}");

        if (exception != null)
        {
            _outputHelper.WriteLine(exception.ToString());
        }
    }

    /// <summary>
    /// No level is filtered out.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel)
    {
        return true;
    }

    public IDisposable? BeginScope<TState>(TState state)
        where TState : notnull
    {
        // Scopes are not tracked; a null result is allowed by the interface and is fine in a using
        // statement.
        return null;
    }
}
