/*
 * Declares a factory for data providers keyed by a given id type.
 */
namespace Norrador.Core.Database.Providers;

public interface IDataProviderFactory
{
    IDataProvider<TId> Create<TId>();
}
