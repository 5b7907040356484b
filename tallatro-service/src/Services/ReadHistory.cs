/*
 * Keeps a SQLite table of card reads for listing and filtering. Each method opens and disposes its
 * own connection, so no connection is shared between calls. The constructor makes sure the table
 * and its index exist. A read enters through AddAsync and gets its outcome through SetResultAsync,
 * matched by its EventId; GetAsync lists reads and ClearAsync empties the table.
 */
using Microsoft.Data.Sqlite;

namespace tallatro_service.Services;

public sealed record ReadHistoryEntry(string EventId, string DeviceId, string DeviceType, string Uid,
    string ReadAtUtc, string Result, string? ResultAtUtc, long? DurationMs);

/// <summary>
/// The reads shown on the app's reads page. Kept apart from the offline queue, which deletes a
/// read once it has been transferred.
/// </summary>
public sealed class ReadHistory
{
    private readonly string _connectionString;

    public ReadHistory(string dbPath)
    {
        // dbPath must contain a directory part, because Directory.CreateDirectory throws on the
        // empty string that a bare file name gives here.
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
        _connectionString = $"Data Source={dbPath}";
        // Opening once here creates the database file and the schema before any other method runs.
        using var connection = Open();
        var cmd = connection.CreateCommand();
        // The ReadAtUtc index serves the ORDER BY in GetAsync.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS Reads (
                EventId TEXT PRIMARY KEY,
                DeviceId TEXT NOT NULL,
                DeviceType TEXT NOT NULL,
                Uid TEXT NOT NULL,
                ReadAtUtc TEXT NOT NULL,
                Result TEXT NOT NULL,
                ResultAtUtc TEXT,
                DurationMs INTEGER
            );
            CREATE INDEX IF NOT EXISTS IX_Reads_ReadAtUtc ON Reads(ReadAtUtc);";
        cmd.ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    public async Task AddAsync(string eventId, string deviceId, string deviceType, string uid, DateTimeOffset readAtUtc, string result)
    {
        await using var connection = Open();
        var cmd = connection.CreateCommand();
        // OR IGNORE keeps the first row when an EventId is added twice, without raising an error.
        // ResultAtUtc and DurationMs stay NULL until SetResultAsync runs.
        cmd.CommandText = "INSERT OR IGNORE INTO Reads (EventId, DeviceId, DeviceType, Uid, ReadAtUtc, Result) VALUES (@id, @deviceId, @deviceType, @uid, @readAt, @result)";
        cmd.Parameters.AddWithValue("@id", eventId);
        cmd.Parameters.AddWithValue("@deviceId", deviceId);
        cmd.Parameters.AddWithValue("@deviceType", deviceType);
        cmd.Parameters.AddWithValue("@uid", uid);
        // Every value is UTC in the "O" format, which has fixed widths and the same +00:00 offset,
        // so sorting the text matches sorting by time.
        cmd.Parameters.AddWithValue("@readAt", readAtUtc.ToUniversalTime().ToString("O"));
        cmd.Parameters.AddWithValue("@result", result);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task SetResultAsync(string eventId, string result, long? durationMs)
    {
        await using var connection = Open();
        var cmd = connection.CreateCommand();
        // An EventId with no row updates nothing and raises no error.
        cmd.CommandText = "UPDATE Reads SET Result = @result, ResultAtUtc = @at, DurationMs = @duration WHERE EventId = @id";
        cmd.Parameters.AddWithValue("@id", eventId);
        cmd.Parameters.AddWithValue("@result", result);
        cmd.Parameters.AddWithValue("@at", DateTimeOffset.UtcNow.ToString("O"));
        // DBNull.Value stores a missing duration as SQL NULL.
        cmd.Parameters.AddWithValue("@duration", (object?)durationMs ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Newest first; deviceId and result filter only when given.
    /// </summary>
    public async Task<List<ReadHistoryEntry>> GetAsync(int limit, string? deviceId, string? result)
    {
        await using var connection = Open();
        var cmd = connection.CreateCommand();
        cmd.CommandText = @"
            SELECT EventId, DeviceId, DeviceType, Uid, ReadAtUtc, Result, ResultAtUtc, DurationMs FROM Reads
            WHERE (@deviceId IS NULL OR DeviceId = @deviceId) AND (@result IS NULL OR Result = @result)
            ORDER BY ReadAtUtc DESC LIMIT @limit";
        cmd.Parameters.AddWithValue("@deviceId", (object?)deviceId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@result", (object?)result ?? DBNull.Value);
        // In SQLite, a negative limit removes the cap and 0 returns no rows.
        cmd.Parameters.AddWithValue("@limit", limit);
        var list = new List<ReadHistoryEntry>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // The column indexes follow the SELECT order; only columns 6 and 7 can be NULL.
            list.Add(new ReadHistoryEntry(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.GetString(4), reader.GetString(5), reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.IsDBNull(7) ? null : reader.GetInt64(7)));
        }
        return list;
    }

    public async Task ClearAsync()
    {
        await using var connection = Open();
        var cmd = connection.CreateCommand();
        // Removes all rows but keeps the table and its index.
        cmd.CommandText = "DELETE FROM Reads";
        await cmd.ExecuteNonQueryAsync();
    }
}
