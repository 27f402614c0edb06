/*
 * Runs one SQL text on a new SqlConnection and gathers every result set it returns into memory.
 * The reader is walked set by set: column names first, then at most maxRows rows per set, with any
 * further rows only marking the set as truncated. Database nulls become plain null.
 * RecordsAffected is read once all results are consumed. QueryResult and ResultSet only hold what
 * ExecuteAsync fills in.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace SqlDebugger.Poc.Extension
{
    internal sealed class SqlQueryRunner
    {
        public async Task<QueryResult> ExecuteAsync(string connectionString, string query, int maxRows,
            CancellationToken cancellationToken)
        {
            var resultSets = new List<ResultSet>();
            int recordsAffected;
            using (var connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // A do/while is used because the reader already sits on the first result.
                        // A `continue` inside it jumps to the NextResultAsync condition, so a
                        // result with no fields still moves the reader on.
                        do
                        {
                            // Statements without a result, such as an UPDATE, report no fields and
                            // only add to RecordsAffected.
                            if (reader.FieldCount == 0)
                                continue;
                            var columns = new string[reader.FieldCount];
                            for (int i = 0; i < columns.Length; i++)
                                columns[i] = reader.GetName(i);
                            var resultSet = new ResultSet(columns);
                            resultSets.Add(resultSet);
                            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                            {
                                // Rows past the limit are read through to reach the next result
                                // set; they only mark this one as truncated.
                                if (resultSet.Rows.Count >= maxRows)
                                {
                                    resultSet.Truncated = true;
                                    continue;
                                }
                                // The array is sized to FieldCount, so GetValues fills every slot
                                // in column order.
                                var row = new object?[columns.Length];
                                reader.GetValues(row);
                                for (int i = 0; i < row.Length; i++)
                                    if (row[i] == DBNull.Value) row[i] = null;
                                resultSet.Rows.Add(row);
                            }
                        }
                        while (await reader.NextResultAsync(cancellationToken).ConfigureAwait(false));
                        // Complete once every result was read; -1 when no statement changed rows.
                        recordsAffected = reader.RecordsAffected;
                    }
                }
            }
            return new QueryResult(resultSets, recordsAffected);
        }
    }

    internal sealed class QueryResult
    {
        public QueryResult(IReadOnlyList<ResultSet> resultSets, int recordsAffected)
        {
            ResultSets = resultSets;
            RecordsAffected = recordsAffected;
        }

        public IReadOnlyList<ResultSet> ResultSets { get; }
        public int RecordsAffected { get; }
    }

    internal sealed class ResultSet
    {
        public ResultSet(IReadOnlyList<string> columns)
        {
            Columns = columns;
        }

        public IReadOnlyList<string> Columns { get; }
        /// <summary>
        /// The list and the Truncated flag stay mutable because ExecuteAsync adds rows after the
        /// set is already in resultSets.
        /// </summary>
        public List<IReadOnlyList<object?>> Rows { get; } = new List<IReadOnlyList<object?>>();
        public bool Truncated { get; set; }
    }
}
