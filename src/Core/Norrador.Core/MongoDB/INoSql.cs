/*
 * Declares access to a MongoDB collection chosen by document type.
 */
using MongoDB.Driver;

namespace Norrador.Core.MongoDB;

public interface INoSql
{
    IMongoCollection<T> GetCollection<T>();
}
