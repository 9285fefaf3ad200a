/*
 * Serves services from an AutoMocker, returning an instance only when the type's mock has at least
 * one setup and null otherwise; types that GetMock rejects with ArgumentException are resolved
 * directly.
 */
using System;
using System.Linq;
using Moq.AutoMock;

namespace Norrador.Core.Testing;

public class StrictMocker: IServiceProvider
{
    private readonly AutoMocker _mocker;

    public StrictMocker(AutoMocker mocker)
    {
        _mocker = mocker;
    }

    public object GetService(Type serviceType)
    {
        try
        {
            return _mocker.GetMock(serviceType).Setups.Any() ? _mocker.Get(serviceType) : null;
        }
        catch (ArgumentException)
        {
            return _mocker.Get(serviceType);
        }
    }
}
