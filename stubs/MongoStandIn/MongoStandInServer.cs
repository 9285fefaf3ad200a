// Stand-in for a MongoDB server (none can be had here): a plain server on loopback that answers the driver's handshake
// (isMaster/hello over OP_QUERY, hello over OP_MSG), ping, insert, find with an equality filter on top-level fields,
// drop and dropDatabase, keeping documents in memory per database and collection. Any other command answers ok: 0.
using System.Net;
using System.Net.Sockets;
using MongoDB.Bson;

namespace MongoStandIn;

public sealed class MongoStandInServer : IDisposable
{
    private const int OpReply = 1;
    private const int OpQuery = 2004;
    private const int OpMsg = 2013;

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Dictionary<string, Dictionary<string, List<BsonDocument>>> _databases = new();

    public MongoStandInServer()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    public string ConnectionString => $"mongodb://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";

    public void Dispose()
    {
        _listener.Stop();
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;

            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception exception) when (exception is SocketException or ObjectDisposedException)
            {
                return;
            }

            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();

            try
            {
                while (true)
                {
                    var header = new byte[16];
                    await stream.ReadExactlyAsync(header);
                    var body = new byte[BitConverter.ToInt32(header, 0) - 16];
                    await stream.ReadExactlyAsync(body);
                    var requestId = BitConverter.ToInt32(header, 4);
                    var opCode = BitConverter.ToInt32(header, 12);
                    await stream.WriteAsync(opCode == OpQuery ? AnswerQuery(body, requestId) : AnswerMessage(body, requestId));
                }
            }
            catch (IOException)
            {
            }
        }
    }

    private byte[] AnswerQuery(byte[] body, int requestId)
    {
        var nameEnd = Array.IndexOf(body, (byte)0, 4);
        var collectionName = System.Text.Encoding.UTF8.GetString(body, 4, nameEnd - 4);
        var command = ReadDocument(body, nameEnd + 9);
        var reply = Execute(command, collectionName.Split('.')[0]).ToBson();
        var prefix = new byte[20];
        BitConverter.GetBytes(1).CopyTo(prefix, 16);

        return Frame(OpReply, requestId, prefix, reply);
    }

    private byte[] AnswerMessage(byte[] body, int requestId)
    {
        BsonDocument command = new();
        var position = 4;

        while (position < body.Length)
        {
            var kind = body[position++];

            if (kind == 0)
            {
                command.Merge(ReadDocument(body, position));
                position += BitConverter.ToInt32(body, position);
                continue;
            }

            var end = position + BitConverter.ToInt32(body, position);
            var nameEnd = Array.IndexOf(body, (byte)0, position + 4);
            var documents = new BsonArray();

            for (var offset = nameEnd + 1; offset < end; offset += BitConverter.ToInt32(body, offset))
            {
                documents.Add(ReadDocument(body, offset));
            }

            command[System.Text.Encoding.UTF8.GetString(body, position + 4, nameEnd - position - 4)] = documents;
            position = end;
        }

        var reply = Execute(command, command.GetValue("$db", "admin").AsString).ToBson();

        return Frame(OpMsg, requestId, new byte[5], reply);
    }

    private static BsonDocument ReadDocument(byte[] buffer, int offset)
    {
        return MongoDB.Bson.Serialization.BsonSerializer.Deserialize<BsonDocument>(buffer.AsSpan(offset, BitConverter.ToInt32(buffer, offset)).ToArray());
    }

    private static byte[] Frame(int opCode, int responseTo, byte[] prefix, byte[] document)
    {
        var message = new byte[16 + prefix.Length + document.Length];
        BitConverter.GetBytes(message.Length).CopyTo(message, 0);
        BitConverter.GetBytes(responseTo).CopyTo(message, 8);
        BitConverter.GetBytes(opCode).CopyTo(message, 12);
        prefix.CopyTo(message, 16);
        document.CopyTo(message, 16 + prefix.Length);

        return message;
    }

    private BsonDocument Execute(BsonDocument command, string database)
    {
        var name = command.GetElement(0).Name;

        lock (_databases)
        {
            var collections = _databases.GetValueOrDefault(database) ?? new Dictionary<string, List<BsonDocument>>();
            var collectionName = command[0].IsString ? command[0].AsString : "";
            var collection = collections.GetValueOrDefault(collectionName) ?? new List<BsonDocument>();

            switch (name.ToLowerInvariant())
            {
                case "ismaster":
                case "hello":
                    // This stub always reports itself as a writable primary with fixed limits,
                    // whereas a real server reports its own role and settings.
                    return new BsonDocument
                    {
                        { "ok", 1 },
                        { "ismaster", true },
                        { "isWritablePrimary", true },
                        { "helloOk", true },
                        { "minWireVersion", 0 },
                        { "maxWireVersion", 21 },
                        { "maxBsonObjectSize", 16 * 1024 * 1024 },
                        { "maxMessageSizeBytes", 48_000_000 },
                        { "maxWriteBatchSize", 100_000 },
                        { "localTime", DateTime.UtcNow },
                    };
                case "ping":
                    return new BsonDocument("ok", 1);
                // Documents are appended as given. A MongoDB server rejects a second document with
                // the same _id, but this stub keeps duplicates.
                case "insert":
                    var documents = command["documents"].AsBsonArray.Select(document => document.AsBsonDocument).ToList();
                    collection.AddRange(documents);
                    collections[collectionName] = collection;
                    _databases[database] = collections;

                    return new BsonDocument { { "ok", 1 }, { "n", documents.Count } };
                // Only equality on top-level fields is matched. Operators such as $gt, dotted
                // paths, sort, limit and projection are not applied, unlike on a real server.
                case "find":
                    var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
                    var found = collection.Where(document => filter.All(element => document.TryGetValue(element.Name, out var value) && value.Equals(element.Value)));

                    // All matches return in the first batch with cursor id 0, so no getMore
                    // follows; a real server splits large results into batches.
                    return new BsonDocument
                    {
                        { "ok", 1 },
                        { "cursor", new BsonDocument { { "id", 0L }, { "ns", $"{database}.{collectionName}" }, { "firstBatch", new BsonArray(found) } } },
                    };
                case "drop":
                    collections.Remove(collectionName);

                    return new BsonDocument("ok", 1);
                case "dropdatabase":
                    _databases.Remove(database);

                    return new BsonDocument("ok", 1);
                // Any other command fails with code 59, whereas a real server runs commands such
                // as update, delete and aggregate.
                default:
                    return new BsonDocument { { "ok", 0 }, { "errmsg", $"no such command: '{name}'" }, { "code", 59 } };
            }
        }
    }
}
