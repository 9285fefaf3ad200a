/*
 * Answers AutoMocker requests for ILogger<T> by creating a logger from the mocker's
 * ILoggerFactory. Other types, and requests that already have a value, are left to other
 * resolvers.
 */
using Microsoft.Extensions.Logging;

namespace Norrador.Core.Testing;

public sealed class AutoMockerLoggerResolver : Moq.AutoMock.Resolvers.IMockResolver
{
	public void Resolve(Moq.AutoMock.Resolvers.MockResolutionContext context)
	{
		if ( context.Value != null )
		{
			return;
		}

		var type = context.RequestType;

		if ( !type.IsGenericType || type.GetGenericTypeDefinition() != typeof(ILogger <>) )
		{
			return;
		}

		var loggerFactory = context.AutoMocker.Get <ILoggerFactory>();
		var typeArgument  = type.GenericTypeArguments[0];

		// T is known only at run time, so the generic CreateLogger is closed over it by reflection
		// and invoked with the factory.
		context.Value = typeof(AutoMockerLoggerResolver).GetMethod(nameof(CreateLogger),
		                                                           System.Reflection.BindingFlags.Static |
		                                                           System.Reflection.BindingFlags.NonPublic)?.MakeGenericMethod(typeArgument).Invoke(null, [loggerFactory]);
	}

	private static ILogger <T> CreateLogger <T>(ILoggerFactory factory) => factory.CreateLogger <T>();
}
