/*
 * Obtains predicate builders from a caller-supplied resolver. Both Create overloads ask it for the
 * concrete NorradorPredicateBuilder<TEntity> type and cast the result to the interface.
 */
using System;
using Norrador.Core.PredicateBuilder;

namespace Norrador.Core.Testing;

public class TestingNorradorPredicateBuilderFactory : INorradorPredicateBuilderFactory
{
    private readonly Func<Type, object> _resolver;

    public TestingNorradorPredicateBuilderFactory(Func<Type, object> resolver)
    {
        _resolver = resolver;
    }
    
    public INorradorPredicateBuilder<TEntity> Create<TEntity>()
    {
        return (INorradorPredicateBuilder<TEntity>)_resolver.Invoke(typeof(NorradorPredicateBuilder<TEntity>));
    }
    
    public INorradorPredicateBuilder<TEntity> Create<TEntity>(TEntity type)
    {
        // The argument only lets TEntity be inferred. If the resolver returns an object of another
        // type, the cast throws InvalidCastException.
        return (INorradorPredicateBuilder<TEntity>)_resolver.Invoke(typeof(NorradorPredicateBuilder<TEntity>));
    }
}
