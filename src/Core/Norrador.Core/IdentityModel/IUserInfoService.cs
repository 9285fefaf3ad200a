/*
 * Declares access to the current user's id.
 */
namespace Norrador.Core.IdentityModel;

public interface IUserInfoService
{
    Guid UserId { get; }
}
