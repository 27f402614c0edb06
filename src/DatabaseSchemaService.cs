/*
 * Lists every user-defined table, view, function and procedure in a SQL Server database, with
 * their columns, using one query. GetSchemaAsync opens its own connection and reads the flat
 * result row by row. Each row either starts a new entry for its schema-qualified object or adds a
 * column to an entry that already exists. The entries are then sorted and wrapped in a catalog
 * that carries counts and the time the catalog was built. The three public classes are plain data
 * holders with lowercase property names.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SqlDebugger.Poc.Extension
{
    internal sealed class DatabaseSchemaService
    {
        /// <summary>
        /// The server and database arguments are copied into the result exactly as passed and are
        /// never read from the connection. The token cancels the open, the execute and each row
        /// read.
        /// </summary>
        public async Task<DatabaseSchemaCatalog> GetSchemaAsync(string connectionString,
            string server, string database, CancellationToken cancellationToken)
        {
            // The LEFT JOIN keeps objects that have no rows in sys.columns, such as most
            // procedures, as one row whose column fields are NULL. Sorting by column_id puts each
            // object's columns into its list in ordinal order.
            const string sql = @"
SELECT
    s.name AS SchemaName,
    o.name AS ObjectName,
    o.type AS ObjectType,
    c.column_id AS ColumnOrdinal,
    c.name AS ColumnName,
    TYPE_NAME(c.user_type_id) AS DataType,
    c.max_length AS MaxLength,
    c.precision AS NumericPrecision,
    c.scale AS NumericScale,
    c.is_nullable AS IsNullable,
    c.is_identity AS IsIdentity
FROM sys.objects AS o
INNER JOIN sys.schemas AS s ON s.schema_id = o.schema_id
LEFT JOIN sys.columns AS c ON c.object_id = o.object_id
WHERE o.is_ms_shipped = 0
  AND o.type IN ('U', 'V', 'IF', 'TF', 'P', 'FN')
ORDER BY s.name, o.name, c.column_id;";

            // Keys are "schema.object" and compare ordinally, so under a case-sensitive collation
            // two objects whose names differ only in letter case keep their own entries.
            var objects = new Dictionary<string, DatabaseSchemaObject>(StringComparer.Ordinal);
            using (var connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    // The value is in seconds. It covers only the query, not the OpenAsync call
                    // above.
                    command.CommandTimeout = 60;
                    using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            string schema = reader.GetString(0);
                            string objectName = reader.GetString(1);
                            string key = schema + "." + objectName;
                            DatabaseSchemaObject value;
                            // The first row seen for an object creates its entry and fixes its
                            // type. Later rows for the same key only add columns.
                            if (!objects.TryGetValue(key, out value))
                            {
                                value = new DatabaseSchemaObject
                                {
                                    schema = schema,
                                    name = objectName,
                                    type = FriendlyType(reader.GetString(2))
                                };
                                objects.Add(key, value);
                            }

                            // A NULL column_id comes from the LEFT JOIN finding no columns, so the
                            // object stays in the result with an empty column list.
                            if (!reader.IsDBNull(3))
                            {
                                // Each nullable field falls back to an empty string, zero or
                                // false. The Int16 and Byte reads match the smallint and tinyint
                                // types of max_length, precision and scale.
                                value.columns.Add(new DatabaseSchemaColumn
                                {
                                    ordinal = reader.GetInt32(3),
                                    name = reader.GetString(4),
                                    dataType = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                                    maxLength = reader.IsDBNull(6) ? (short)0 : reader.GetInt16(6),
                                    precision = reader.IsDBNull(7) ? (byte)0 : reader.GetByte(7),
                                    scale = reader.IsDBNull(8) ? (byte)0 : reader.GetByte(8),
                                    nullable = !reader.IsDBNull(9) && reader.GetBoolean(9),
                                    identity = !reader.IsDBNull(10) && reader.GetBoolean(10)
                                });
                            }
                        }
                    }
                }
            }

            // Rows already arrive sorted by the server, but the final order is re-imposed here
            // case-insensitively.
            var orderedObjects = objects.Values
                .OrderBy(value => value.schema, StringComparer.OrdinalIgnoreCase)
                .ThenBy(value => value.name, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // columnCount adds up the column lists of all objects, so an object without columns
            // adds 0. capturedAtUtc is taken only after the reader has been fully read.
            return new DatabaseSchemaCatalog
            {
                server = server,
                database = database,
                capturedAtUtc = DateTime.UtcNow,
                objectCount = orderedObjects.Length,
                columnCount = orderedObjects.Sum(value => value.columns.Count),
                objects = orderedObjects
            };
        }

        /// <summary>
        /// The sys.objects type code is char(2), so a one-letter code arrives padded, as "U " for
        /// example, and Trim turns it into "U" before matching. Both inline and multi-statement
        /// table functions map to "table function". Any code not listed maps to "object".
        /// </summary>
        private static string FriendlyType(string type)
        {
            switch (type.Trim())
            {
                case "U": return "table";
                case "V": return "view";
                case "IF": return "table function";
                case "TF": return "table function";
                case "P": return "procedure";
                case "FN": return "function";
                default: return "object";
            }
        }
    }

    public sealed class DatabaseSchemaCatalog
    {
        public string server { get; set; } = string.Empty;
        public string database { get; set; } = string.Empty;
        public DateTime capturedAtUtc { get; set; }
        public int objectCount { get; set; }
        public int columnCount { get; set; }
        /// <summary>
        /// Starts as an empty array, so a catalog built without objects still has a usable list.
        /// </summary>
        public DatabaseSchemaObject[] objects { get; set; } = Array.Empty<DatabaseSchemaObject>();
    }

    public sealed class DatabaseSchemaObject
    {
        public string schema { get; set; } = string.Empty;
        public string name { get; set; } = string.Empty;
        public string type { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty list so GetSchemaAsync can add columns to a new entry without a null
        /// check.
        /// </summary>
        public List<DatabaseSchemaColumn> columns { get; set; } = new List<DatabaseSchemaColumn>();
    }

    public sealed class DatabaseSchemaColumn
    {
        public int ordinal { get; set; }
        public string name { get; set; } = string.Empty;
        public string dataType { get; set; } = string.Empty;
        public short maxLength { get; set; }
        public byte precision { get; set; }
        public byte scale { get; set; }
        public bool nullable { get; set; }
        public bool identity { get; set; }
    }
}
