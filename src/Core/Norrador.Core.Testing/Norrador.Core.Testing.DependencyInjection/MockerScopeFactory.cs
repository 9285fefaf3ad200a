/*
 * Every scope it creates wraps the same AutoMocker, so all scopes resolve from the mocker the test
 * configures.
 */
using Microsoft.Extensions.DependencyInjection;

using Moq.AutoMock;

namespace Norrador.Core.Testing;

public class MockerScopeFactory : IServiceScopeFactory
{
	private readonly AutoMocker _mocker;

	public MockerScopeFactory(AutoMocker mocker)
	{
		_mocker = mocker;
	}

	public IServiceScope CreateScope()
	{
		return new MockerScope(_mocker);
	}
}
