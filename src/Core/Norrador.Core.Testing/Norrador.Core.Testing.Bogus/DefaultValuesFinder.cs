/*
 * Lists the names of public properties in an object graph that hold their type's default value,
 * null or an empty collection, and descends into nested class-typed properties. The result list
 * and the visited set live on the instance and grow across calls, so each check needs a fresh
 * finder.
 */
using Norrador.Core.Extensions.EnumerableExtensions;

namespace Norrador.Core.Testing;

public sealed class DefaultValuesFinder
{
	private readonly List <string> _defaultValueProperties = new();
	private readonly HashSet <object> _visitedInstances = new(ReferenceEqualityComparer.Instance);

	public IReadOnlyList <string> FindProperties <T>(T? instance, params string?[]? propertiesToExclude)
	{
		if ( instance == null )
		{
			return new[] { "Передаваемый объект равен null" };
		}

		// Reference identity stops cycles: an object met again returns the list collected so far.
		if ( !_visitedInstances.Add(instance) )
		{
			return _defaultValueProperties;
		}

		var properties = instance.GetType()
		                         .GetProperties();

		foreach ( var property in properties )
		{
			if ( propertiesToExclude.IsNotNullOrEmpty() && propertiesToExclude.Contains(property.Name, StringComparer.OrdinalIgnoreCase) )
			{
				continue;
			}

			var value = property.GetValue(instance);
			var type  = property.PropertyType;

			// For a value type the default comes from Activator, so an int 0 or a false bool is
			// reported. For reference types the default is null.
			if ( Equals(value, GetDefaultValue(type)) )
			{
				_defaultValueProperties.Add(property.Name);

				continue;
			}

			if ( value == null || value is System.Collections.ICollection { Count: 0 } )
			{
				_defaultValueProperties.Add(property.Name);

				continue;
			}

			// Проверка, является ли свойство сложным объектом
			if ( type.IsClass && type != typeof(string) && !typeof(System.Collections.IEnumerable).IsAssignableFrom(type) )
			{
				// Рекурсивный вызов для вложенных объектов
				FindProperties(value, propertiesToExclude);
			}
		}

		return _defaultValueProperties;
	}

	private static object? GetDefaultValue(Type type)
	{
		if ( type.IsValueType )
		{
			return Activator.CreateInstance(type);
		}

		return null;
	}
}
