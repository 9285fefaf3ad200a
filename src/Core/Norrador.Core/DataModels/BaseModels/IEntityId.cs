/*
 * Declares an entity with a settable key of type TId.
 */
namespace Norrador.Core.DataModels.BaseModels;

public interface IEntityId<TId>
{
    TId Id { get; set; }
}
