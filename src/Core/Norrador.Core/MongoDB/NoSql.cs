/*
 * Names each MongoDB collection after the type's simple name, so same-named types in different
 * namespaces share it.
 */
using MongoDB.Driver;

namespace Norrador.Core.MongoDB;

public class NoSql : INoSql
{
    private readonly IMongoDatabase _database;

    public NoSql(IMongoDatabase database)
    {
        _database = database;
    }

    public IMongoCollection<T> GetCollection<T>()
    {
        return _database.GetCollection<T>(typeof(T).Name);
    }
}
