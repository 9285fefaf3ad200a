/*
 * Supplies Bogus with the members a faker may fill, each mapped to a private instance field rather
 * than a property, so values go straight into fields even where a property has no setter.
 * GetMembers walks the type and then each base type, most derived first, and merges each level's
 * field map.
 */
using Bogus;

using LinqKit;

namespace Norrador.Core.Testing;

public class BackingFieldBinder : IBinder
{
	public Dictionary <string, System.Reflection.MemberInfo> GetMembers(Type type)
	{
		var availableFieldsForFaker = new Dictionary <string, System.Reflection.MemberInfo>();

		// GetMembers with NonPublic does not return private fields declared on base types, so each
		// level is read on its own. TryAdd keeps the derived type's field when a base type yields
		// the same name.
		GetClassHierarchy(type).ForEach(element =>
		                                {
			                                GetBackingFields(element).ForEach(backingField =>
			                                                                  {
				                                                                  availableFieldsForFaker.TryAdd(backingField.Key, backingField.Value);
			                                                                  });
		                                });

		return availableFieldsForFaker;
	}

	private static IEnumerable <Type> GetClassHierarchy(Type? type)
	{
		while ( type != null )
		{
			yield return type;
			type = type.BaseType;
		}
	}

	private static Dictionary <string, System.Reflection.MemberInfo> GetBackingFields(Type type)
	{
		var backingFields = new Dictionary <string, System.Reflection.MemberInfo>();

		foreach ( var field in type.GetMembers(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
		                           .OfType <System.Reflection.FieldInfo>()
		                           .Where(fi => fi.IsPrivate)
		                           .ToList() )
		{
			string destinationProperty;

			if ( field.Name.EndsWith("__BackingField") )
			{
				// Example: <Name>k__BackingField loses its leading '<' to give
				// Name>k__BackingField, and removing the suffix leaves Name. Any other private
				// field keeps its own name as the key.
				var destinationName = field.Name.Substring(1, field.Name.Length - 1);
				destinationProperty = destinationName.Replace(">k__BackingField", "");
			}
			else
			{
				destinationProperty = field.Name;
			}

			backingFields.Add(destinationProperty, field);
		}

		return backingFields;
	}
}
