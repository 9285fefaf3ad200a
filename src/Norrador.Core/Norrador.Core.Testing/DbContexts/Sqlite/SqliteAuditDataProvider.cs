/*
 * Stores Audit.NET events as JSON text in a SQLite table, using the connection of a DbContext
 * taken from an EF Core context factory. Insert, replace and get each open that shared connection,
 * build a parameterized SQL command from the configurable schema, table and column names, and run
 * it; EnumerateEvents streams and deserializes the rows that match a raw WHERE fragment. Separate
 * helpers build the column list, the value list, the SET clause and the parameters, and they must
 * agree on order and on the names @data, @id and @c0..@cN. Dispose releases both the context and
 * its connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Audit.Core;
using Audit.NET.PostgreSql;
using JetBrains.Annotations;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Norrador.Core.Extensions.EnumerableExtensions;
using Norrador.Core.Extensions.StringExtensions;

namespace Norrador.Core.Testing
{
    /// <summary>
    /// The generic argument only selects which context factory supplies the connection; the context
    /// instance itself is kept as a plain DbContext.
    /// </summary>
    public class SqliteAuditDataProvider<TDbContext>: AuditDataProvider, IDisposable
        where TDbContext: DbContext
    {
        /// <summary>
        /// Kept so Dispose can release it; every command runs on the connection it hands out.
        /// </summary>
        private readonly DbContext _context;
        public string ConnectionString { get; set; }
        public string TableName { get; set; } = "event";
        /// <summary>
        /// When this is null or whitespace, replace leaves any timestamp column alone; otherwise
        /// the SET clause writes CURRENT_TIMESTAMP into it. Inserts never set it.
        /// </summary>
        public string LastUpdatedDateColumnName { get; set; }
        public string DataColumnName { get; set; } = "data";
        public string DataType { get; set; } = "TEXT";
        public string Schema { get; set; }
        public string IdColumnName { get; set; } = "id";
        public List<CustomColumn> CustomColumns { get; set; } = new();
        public SqliteConnection Connection { get; set; }

        public SqliteAuditDataProvider(Action<ITestingAuditConfig> config, IDbContextFactory<TDbContext> contextFactory)
        {
            // The context and connection are taken before the config check, so they exist even
            // when config is null.
            _context = contextFactory.CreateDbContext();
            Connection = (SqliteConnection)_context.Database.GetDbConnection();
            var auditConfig = new TestingAuditConfig();
            // A null config keeps the property defaults (event, id, data) and leaves
            // ConnectionString unset.
            if (config == null)
                return;
            
            config(auditConfig);

            ConnectionString = "DataSource=:memory:";
            // These three overwrite the defaults unconditionally, so a config that leaves a name
            // null yields null here, and the insert helpers then leave that column out.
            TableName = auditConfig.TableName;
            IdColumnName = auditConfig.IdColumnName;
            DataColumnName = auditConfig.DataColumnName;
        }
        
        public override object InsertEvent(AuditEvent auditEvent)
        {
            // ExecuteScalar returns the value from the RETURNING clause, which is the id column of
            // the row just inserted, i.e. the GUID literal built in GetValuesForInsert.
            var cmd = GetInsertCommand(Connection, auditEvent);
            return cmd.ExecuteScalar();
        }

        public override async Task<object> InsertEventAsync(AuditEvent auditEvent, CancellationToken cancellationToken = default)
        {
            return await GetInsertCommand(Connection, auditEvent).ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        public override void ReplaceEvent(object eventId, AuditEvent auditEvent)
        {
            // Only the row whose id equals eventId is rewritten; if no row matches, nothing
            // changes and no error is raised.
            var cmd = GetReplaceCommand(Connection, auditEvent, eventId);
            cmd.ExecuteNonQuery();
        }

        public override async Task ReplaceEventAsync(object eventId, AuditEvent auditEvent, CancellationToken cancellationToken = default)
        {
            var cmd = GetReplaceCommand(Connection, auditEvent, eventId);
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        public override T GetEvent<T>(object eventId)
        {
            var cmd = GetSelectCommand(Connection, eventId);

            using (var reader = cmd.ExecuteReader())
            {
                // An id with no row gives default(T) instead of an exception; if several rows
                // share the id, only the first is parsed.
                if (!reader.HasRows)
                {
                    return default;
                }
                
                reader.Read();
                // Column 0 is the data column, because the select lists only that column.
                return AuditEvent.FromJson<T>(reader.GetString(0));
            }
        }

        public override async Task<T> GetEventAsync<T>(object eventId, CancellationToken cancellationToken = default)
        {
            var cmd = GetSelectCommand(Connection, eventId);
            
            var reader = await cmd.ExecuteReaderAsync(cancellationToken);

            try
            {
                if (!reader.HasRows)
                {
                    return default;
                }

                await reader.ReadAsync(cancellationToken);

                return AuditEvent.FromJson<T>(reader.GetString(0));
            }
            finally
            {
                // Disposing in finally releases the reader on both the empty path and the found
                // path.
                await reader.DisposeAsync();
            }

        }

        [UsedImplicitly]
        public IEnumerable<AuditEvent> EnumerateEvents(string whereExpression)
        {
            return EnumerateEvents<AuditEvent>(whereExpression);
        }

        [UsedImplicitly]
        public IEnumerable<T> EnumerateEvents<T>(string whereExpression) where T: AuditEvent
        {
            // Because this method is an iterator, the connection opens and the query runs only
            // when enumeration starts, and the reader stays open until enumeration ends or the
            // enumerator is disposed.
            Connection.Open();
            var cmd = Connection.CreateCommand();
            
            string schemaExpression = GetSchema();
            string whereTextExpression = !whereExpression.IsNullOrWhiteSpace() ? "WHERE " + whereExpression : "";
            cmd.CommandText = $@"SELECT ""{DataColumnName}"" FROM {schemaExpression}""{TableName}"" {whereTextExpression}";
                
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var eventData = reader.GetFieldValue<string>(0);
                // Uses Json.NET directly, whereas GetEvent parses with AuditEvent.FromJson.
                yield return JsonConvert.DeserializeObject<T>(eventData);
            }
        }

        private SqliteCommand GetInsertCommand(SqliteConnection cnn, AuditEvent auditEvent)
        {
            cnn.Open();
            var cmd = cnn.CreateCommand();
            cmd.CommandText = GetInsertCommandText(auditEvent);
            // The text and the parameters are built from the same property values, so any change
            // to column order or naming in one helper must be made in the others too.
            cmd.Parameters.AddRange(GetParametersForInsert(auditEvent));
            return cmd;
        }

        private string GetInsertCommandText(AuditEvent auditEvent)
        {
            // With the defaults, no schema and no custom columns this gives: insert into "event"
            // ("id", "data") values ('<new guid>', CAST (@data AS TEXT)) RETURNING "id".
            return $@"insert into {GetFullTableName(auditEvent)} ({GetColumnsForInsert(auditEvent)}) values ({GetValuesForInsert(auditEvent)}) RETURNING ""{IdColumnName}""";
        }
        
        private string GetFullTableName(AuditEvent auditEvent)
        {
            string schemaName = GetSchema();
            // With Schema audit the result is "audit"."event"; with an empty Schema it is just
            // "event".
            return schemaName + $@"""{TableName}""";
        }

        private SqliteCommand GetReplaceCommand(SqliteConnection cnn, AuditEvent auditEvent, object eventId)
        {
            cnn.Open();
            var cmd = cnn.CreateCommand();
            cmd.CommandText = GetReplaceCommandText(auditEvent);
            cmd.Parameters.AddRange(GetParametersForReplace(eventId, auditEvent));
            return cmd;
        }

        private string GetReplaceCommandText(AuditEvent auditEvent)
        {
            // @id is bound by GetParametersForReplace.
            return $@"update {GetFullTableName(auditEvent)} SET {GetSetForUpdate(auditEvent)} WHERE ""{IdColumnName}"" = @id";
        }

        private object GetSetForUpdate(AuditEvent auditEvent)
        {
            var lastUpdatedDateSet = LastUpdatedDateColumnName.IsNullOrWhiteSpace()
                ? null
                : $@"""{LastUpdatedDateColumnName}"" = CURRENT_TIMESTAMP";
            var list = new List<string>();
            if (DataColumnName != null)
            {
                var dataValueAsText = DataType.IsNullOrWhiteSpace() ? "@data" : $"CAST (@data AS {DataType})";
                list.Add($@"""{DataColumnName}"" = {dataValueAsText}");
            }

            if (lastUpdatedDateSet != null)
            {
                list.Add(lastUpdatedDateSet);
            }

            
            if (CustomColumns.IsNotNullOrEmpty())
            {
                // Custom column i is assigned from @c{i}, the same name GetParametersForReplace
                // binds for that index.
                list.AddRange(CustomColumns.Select((t, i) => $@"""{t.Name}"" = @c{i}"));
            }
            
            return string.Join(", ", list);
        }

        private SqliteCommand GetSelectCommand(SqliteConnection cnn, object eventId)
        {
            cnn.Open();
            var cmd = cnn.CreateCommand();
            string schemaText = GetSchema();
            // Only the data column is selected, which GetEvent and GetEventAsync read as column 0.
            cmd.CommandText = $@"select ""{DataColumnName}"" from {schemaText}""{TableName}"" WHERE ""{IdColumnName}"" = @id";
            var idParameter = cmd.CreateParameter();
            idParameter.ParameterName = "id";
            idParameter.Value = eventId;
            cmd.Parameters.Add(idParameter);
            return cmd;
        }

        private string GetSchema()
        {
            // Quotes the schema and appends the dot so callers can put it directly in front of the
            // quoted table name.
            return !Schema.IsNullOrWhiteSpace() ? $@"""{Schema}""." : "";
        }

        /// <summary>
        /// The order (id, data, custom columns) must match GetValuesForInsert; a null name drops
        /// that column from both lists.
        /// </summary>
        private string GetColumnsForInsert(AuditEvent auditEvent)
        {
            var list = new List<string>();
            if (IdColumnName != null)
            {
                list.Add(IdColumnName);
            }

            if (DataColumnName != null)
            {
                list.Add(DataColumnName);
            }

            if (CustomColumns != null)
            {
                list.AddRange(CustomColumns.Select(column => column.Name));
            }

            return string.Join(", ", list.Select(c => $@"""{c}"""));
        }

        private string GetValuesForInsert(AuditEvent auditEvent)
        {
            var list = new List<string>();
            if (IdColumnName != null)
            {
                // The id is a new GUID written into the SQL as a quoted string literal, so no id
                // parameter is needed and every insert gets a new id.
                list.Add($"'{Guid.NewGuid()}'");
            }

            if (DataColumnName != null)
            {
                var dataValueAsText = DataType.IsNullOrWhiteSpace() ? "@data" : $"CAST (@data AS {DataType})";
                list.Add(dataValueAsText);
            }

            if (CustomColumns != null)
            {
                for (int i = 0; i < CustomColumns.Count; i++)
                {
                    // Placeholders use the column's index in CustomColumns, the same index
                    // GetParametersForInsert uses.
                    list.Add($"@c{i}");
                }
            }

            return string.Join(", ", list);
        }

        private SqliteParameter[] GetParametersForInsert(AuditEvent auditEvent)
        {
            var list = new List<SqliteParameter>();
            if (DataColumnName != null)
            {
                // The data parameter holds the event serialized by ToJson; there is no id
                // parameter because the id is a literal in the SQL text.
                list.Add(new SqliteParameter("data", auditEvent.ToJson()));
            }

            if (CustomColumns != null)
            {
                // Each custom column's Value delegate is called with the event while the command
                // is being built.
                list.AddRange(CustomColumns.Select((t, i) => new SqliteParameter($"c{i}", t.Value(auditEvent))));
            }

            return list.ToArray();
        }

        private IEnumerable<SqliteParameter> GetParametersForReplace(object eventId, AuditEvent auditEvent)
        {
            var list = new List<SqliteParameter>();
            if (DataColumnName != null)
            {
                list.Add(new SqliteParameter("data", auditEvent.ToJson()));
            }

            // Always added, because the WHERE clause always refers to @id.
            list.Add(new SqliteParameter("id", eventId));
            if (CustomColumns != null)
            {
                list.AddRange(CustomColumns.Select((t, i) => new SqliteParameter($"c{i}", t.Value(auditEvent))));
            }

            return list.ToArray();
        }

        public void Dispose()
        {
            // Disposes the context before the connection it handed out; both calls are
            // null-conditional.
            _context?.Dispose();
            Connection?.Dispose();
        }
    }
}
