/*
 * Creates predicate builders; the overload that takes a value lets the entity type be inferred.
 */
namespace Norrador.Core.PredicateBuilder;

public interface INorradorPredicateBuilderFactory
{
    INorradorPredicateBuilder<TEntity> Create<TEntity>();

    INorradorPredicateBuilder<TEntity> Create<TEntity>(TEntity type);
}
