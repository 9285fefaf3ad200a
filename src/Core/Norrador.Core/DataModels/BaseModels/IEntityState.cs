/*
 * Declares an entity carrying a settable Active or IsDeleted state.
 */
namespace Norrador.Core.DataModels.BaseModels;

public interface IEntityState
{
    EntityState EntityState { get; set; }
}
