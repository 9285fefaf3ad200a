/*
 * Tells whether a sequence is non-null and has an element; Any runs a lazy sequence up to its
 * first item.
 */
using System.Diagnostics.CodeAnalysis;

namespace Norrador.Core.Extensions.EnumerableExtensions;

public static class EnumerableExtensions
{
    public static bool IsNotNullOrEmpty<T>([NotNullWhen(true)] this IEnumerable<T>? source)
    {
        return source != null && source.Any();
    }
}
