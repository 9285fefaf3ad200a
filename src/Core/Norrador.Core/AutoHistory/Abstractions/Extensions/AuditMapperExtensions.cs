/*
 * Builds an AutoMapper configuration from an entity to an extra-fields type TExtra, setting
 * EntityId, UserId and ExternalId from the id, the user and an external id read from the entity.
 */
using System.Linq.Expressions;
using AutoMapper;

namespace Norrador.Core.AutoHistory.Abstractions.Extensions;

public static class AuditMapperExtensions
{
    public static MapperConfiguration SetupMapper<TEntity, TId, TExtra>(
        this TEntity entity,
        TId id,
        Guid userId,
        string? externalIdFieldName,
        Expression<Func<TEntity, object?>>? expression)
        where TExtra : IAuditExternalBase
    {
        // An expression wins over a field name. With neither, or with no public property of that
        // name, the value is null, and Convert.ToString turns null into an empty string.
        var externalId = expression != null
            ? expression.Compile().Invoke(entity)
            : externalIdFieldName == null ? null : typeof(TEntity).GetProperty(externalIdFieldName)?.GetValue(entity);

        return new MapperConfiguration(config => config.CreateMap<TEntity, TExtra>()
            .ForMember(nameof(IAuditExternalBase.EntityId), options => options.MapFrom(_ => Convert.ToString(id)))
            .ForMember(nameof(IAuditExternalBase.UserId), options => options.MapFrom(_ => userId))
            .ForMember(nameof(IAuditExternalBase.ExternalId), options => options.MapFrom(_ => Convert.ToString(externalId))));
    }
}
