/*
 * Gives a random user id that stays fixed for the life of each instance.
 */
using Norrador.Core.IdentityModel;

namespace Norrador.Core.Testing;

public class TestingUserInfoService : IUserInfoService
{
    public Guid UserId { get; } = Guid.NewGuid();
}
