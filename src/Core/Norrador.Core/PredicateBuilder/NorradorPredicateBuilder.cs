/*
 * Builds a LINQ predicate by chaining And and Or onto a LinqKit starter, returning itself for
 * fluent calls. Each call wraps everything built so far, so And(a).And(b).Or(c) means (a and b) or
 * c.
 */
using System.Linq.Expressions;
using LinqKit;

namespace Norrador.Core.PredicateBuilder;

public class NorradorPredicateBuilder<TEntity> : INorradorPredicateBuilder<TEntity>
{
    private ExpressionStarter<TEntity> _predicate = LinqKit.PredicateBuilder.New<TEntity>();

    public Expression<Func<TEntity, bool>> Predicate => _predicate;

    public INorradorPredicateBuilder<TEntity> And(Expression<Func<TEntity, bool>> predicate)
    {
        _predicate = _predicate.And(predicate);

        return this;
    }

    public INorradorPredicateBuilder<TEntity> Or(Expression<Func<TEntity, bool>> predicate)
    {
        _predicate = _predicate.Or(predicate);

        return this;
    }
}
