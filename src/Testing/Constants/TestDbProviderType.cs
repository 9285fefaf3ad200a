/*
 * Picks the test database engine; any other value makes SetupDbContextFactory throw.
 */
namespace Norrador.Core.Testing.Constants;

public enum TestDbProviderType
{
    SqliteMemory,
    MicrosoftInMemory,
}
