/*
 * Copies each public readable and writable property of the declared type T from source to target,
 * assigning references without cloning.
 */
namespace Norrador.Core.AutoHistory.Extensions;

public static class EntityExtensions
{
    public static void UpdateFrom<T>(this T target, T source)
    {
        foreach (var property in typeof(T).GetProperties().Where(property => property.CanRead && property.CanWrite))
        {
            property.SetValue(target, property.GetValue(source));
        }
    }
}
