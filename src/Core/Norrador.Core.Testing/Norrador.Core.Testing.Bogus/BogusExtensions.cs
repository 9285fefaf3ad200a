/*
 * Registers per-type rules on a Bogus faker, so every member of a common simple type gets a random
 * value without a rule per member. SetupSimpleTypes chains one RuleForType call per type. The
 * private generic helper registers each rule for both the type and its Nullable form. Strings go
 * through the library's own RuleForType, since they have no nullable form.
 */
using Bogus;

using JetBrains.Annotations;

namespace Norrador.Core.Testing;

public static class BogusExtensions
{
	/// <summary>
	/// Numeric types draw between minimalNumberValue and maximumNumberValue, cast to each type.
	/// With the defaults, an int, decimal or ushort member gets a value from 1 to 99, while byte,
	/// sbyte, char, bool, Guid and the date types ignore the range.
	/// </summary>
	public static Faker <T> SetupSimpleTypes <T>(this Faker <T> faker, int minimalNumberValue = 1, int maximumNumberValue = 99)
		where T : class => faker.RuleForType <T, int>(x => x.Random.Int(minimalNumberValue, maximumNumberValue))
		                        .RuleForType <T, uint>(x => x.Random.UInt((uint)minimalNumberValue, (uint)maximumNumberValue))
		                        .RuleForType <T, decimal>(x => x.Random.Decimal(minimalNumberValue, maximumNumberValue))
		                        .RuleForType <T, double>(x => x.Random.Double(minimalNumberValue, maximumNumberValue))
		                        .RuleForType <T, float>(x => x.Random.Float(minimalNumberValue, maximumNumberValue))
		                        .RuleForType <T, long>(x => x.Random.Long(minimalNumberValue, maximumNumberValue))
		                        .RuleForType <T, ulong>(x => x.Random.ULong((ulong)minimalNumberValue, (ulong)maximumNumberValue))
		                        .RuleForType <T, short>(x => x.Random.Short((short)minimalNumberValue, (short)maximumNumberValue))
		                        .RuleForType <T, ushort>(x => x.Random.UShort((ushort)minimalNumberValue, (ushort)maximumNumberValue))
		                        .RuleForType <T, int>(x => x.Random.Number(minimalNumberValue, maximumNumberValue))
		                        .RuleForType <T, byte>(x => x.Random.Byte())
		                        .RuleForType <T, sbyte>(x => x.Random.SByte())
		                        .RuleForType <T, char>(x => x.Random.Char())
		                        .RuleForType <T, bool>(x => x.Random.Bool())
		                        .RuleForType <T, Guid>(x => x.Random.Guid())
		                        .RuleForType <T, DateTime>(x => x.Date.Recent())
		                        .RuleForType <T, DateOnly>(x => x.Date.RecentDateOnly())
		                        .RuleForType <T, TimeOnly>(x => x.Date.RecentTimeOnly())
		                        .RuleForType <T, DateTimeOffset>(x => x.Date.RecentOffset())
		                        .RuleForType(typeof(string), x => x.Lorem.Text());

	[UsedImplicitly]
	private static Faker <T> RuleForType <T, TType>(this Faker <T> faker, Func <Faker, TType> func) where T : class where TType : struct
	{
		faker.RuleForType(typeof(TType), func);

		var nullableType = typeof(Nullable <>).MakeGenericType(typeof(TType));
		// A null weight of 0 makes OrNull return the generated value instead of null, so nullable
		// members are filled too.
		faker.RuleForType(nullableType, x => func(x)
		                                   .OrNull(x, 0f));

		return faker;
	}
}
