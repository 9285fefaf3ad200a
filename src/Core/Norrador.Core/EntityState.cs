/*
 * Lists the entity states Active and IsDeleted; Active is the default value, zero.
 */
namespace Norrador.Core;

public enum EntityState
{
    Active,
    IsDeleted,
}
