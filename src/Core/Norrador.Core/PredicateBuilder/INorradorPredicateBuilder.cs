/*
 * Builds a LINQ filter expression step by step: And and Or combine a new condition with Predicate
 * and return the builder for chaining.
 */
using System.Linq.Expressions;

namespace Norrador.Core.PredicateBuilder;

public interface INorradorPredicateBuilder<TEntity>
{
    Expression<Func<TEntity, bool>> Predicate { get; }

    INorradorPredicateBuilder<TEntity> And(Expression<Func<TEntity, bool>> predicate);

    INorradorPredicateBuilder<TEntity> Or(Expression<Func<TEntity, bool>> predicate);
}
