/*
 * A service scope whose provider is a StrictMocker over the given AutoMocker; disposing it
 * releases nothing.
 */
using Microsoft.Extensions.DependencyInjection;

using Moq.AutoMock;

namespace Norrador.Core.Testing;

public class MockerScope : IDisposable, IServiceScope
{
	public MockerScope(AutoMocker mocker)
	{
		ServiceProvider = new StrictMocker(mocker);
	}

	public IServiceProvider ServiceProvider { get; }

	public void Dispose() { }
}
