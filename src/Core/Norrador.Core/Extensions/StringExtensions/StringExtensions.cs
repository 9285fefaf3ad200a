/*
 * Wraps string.IsNullOrWhiteSpace as an extension and tells the compiler the value is non-null
 * when the result is false.
 */
using System.Diagnostics.CodeAnalysis;

namespace Norrador.Core.Extensions.StringExtensions;

public static class StringExtensions
{
    public static bool IsNullOrWhiteSpace([NotNullWhen(false)] this string? value)
    {
        return string.IsNullOrWhiteSpace(value);
    }
}
