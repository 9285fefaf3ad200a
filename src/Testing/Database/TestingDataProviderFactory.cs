/*
 * Hands out data providers from an AutoMocker, so Create<TId> returns the mock the mocker holds
 * for IDataProvider<TId>.
 */
using System;
using JetBrains.Annotations;
using Moq.AutoMock;
using Norrador.Core.Database.Providers;

namespace Norrador.Core.Testing;

/// <inheritdoc />
[UsedImplicitly]
[Obsolete("Используйте драйвер MongoDb или ef core")]
public class TestingDataProviderFactory : IDataProviderFactory
{
    private readonly AutoMocker _mocker;
    
    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="mocker"></param>
    public TestingDataProviderFactory(AutoMocker mocker)
    {
        _mocker = mocker;
    }

    /// <inheritdoc />
    public IDataProvider<TId> Create<TId>()
    {
        // AutoMocker keeps one instance per type, so repeated calls with the same TId return the
        // same mock, along with any setups a test made on it.
        return _mocker.Get<IDataProvider<TId>>();
    }
}
