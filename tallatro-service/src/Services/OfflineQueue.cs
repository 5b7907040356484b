/*
 * Keeps device events in a SQLite table so they survive restarts until they can be delivered.
 * Every public operation opens its own short-lived connection while holding one shared semaphore,
 * so only one database operation from this instance runs at a time. Events are inserted once per
 * EventId and read oldest-first, subject to a retry backoff. DequeueAsync neither removes nor
 * marks rows, so the caller must then call MarkAsProcessedAsync (delete) or IncrementAttemptsAsync
 * (retry or stop) for each event. Rows whose Attempts is -1 or at least 5 are no longer returned
 * but stay in the table, where the given-up counts find them.
 */
using tallatro_service.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace tallatro_service.Services;

public sealed class OfflineQueue : IDisposable
{
    private readonly string _dbPath;
    private readonly ILogger<OfflineQueue> _logger;
    /// <summary>
    /// Holds a count of one and serializes every method. Each method releases it in a finally
    /// block, so an exception or a cancelled query does not leave it held.
    /// </summary>
    private readonly SemaphoreSlim _dbLock = new(1, 1);

    public OfflineQueue(string dbPath, ILogger<OfflineQueue> logger)
    {
        _dbPath = dbPath;
        _logger = logger;
        // Creates the schema synchronously so the table exists before any async method runs.
        InitializeDatabase();
    }

    private void InitializeDatabase()
    {
        var directory = Path.GetDirectoryName(_dbPath);
        // GetDirectoryName gives an empty string for a bare file name, so no directory is created
        // and the file is opened relative to the working directory.
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using var connection = new SqliteConnection($"Data Source={_dbPath}");
        connection.Open();

        var cmd = connection.CreateCommand();
        // The UNIQUE EventId backs the INSERT OR IGNORE de-duplication. Times are stored as ISO
        // 8601 text, and CreatedAt is always written from UtcNow in the same format, so sorting
        // the text sorts by time.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS Events (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                EventId TEXT NOT NULL UNIQUE,
                Source TEXT NOT NULL,
                DeviceId TEXT NOT NULL,
                DeviceType TEXT NOT NULL,
                SiteId TEXT,
                EventType TEXT NOT NULL,
                Payload TEXT NOT NULL,
                TimestampUtc TEXT NOT NULL,
                CreatedAt TEXT NOT NULL,
                Attempts INTEGER NOT NULL DEFAULT 0,
                LastAttemptAt TEXT
            );

            CREATE INDEX IF NOT EXISTS IX_Events_EventId ON Events(EventId);
            CREATE INDEX IF NOT EXISTS IX_Events_CreatedAt ON Events(CreatedAt);
        ";
        cmd.ExecuteNonQuery();
    }

    public async Task EnqueueAsync(DeviceEvent @event, CancellationToken cancellationToken = default)
    {
        await _dbLock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = new SqliteConnection($"Data Source={_dbPath}");
            await connection.OpenAsync(cancellationToken);

            var cmd = connection.CreateCommand();
            // If the EventId is already queued, the insert is silently skipped and the existing
            // row keeps its Attempts and LastAttemptAt.
            cmd.CommandText = @"
                INSERT OR IGNORE INTO Events (EventId, Source, DeviceId, DeviceType, SiteId, EventType, Payload, TimestampUtc, CreatedAt, Attempts)
                VALUES (@eventId, @source, @deviceId, @deviceType, @siteId, @eventType, @payload, @timestampUtc, @createdAt, 0)
            ";
            cmd.Parameters.AddWithValue("@eventId", @event.EventId.ToString());
            cmd.Parameters.AddWithValue("@source", @event.Source);
            cmd.Parameters.AddWithValue("@deviceId", @event.DeviceId);
            cmd.Parameters.AddWithValue("@deviceType", @event.DeviceType);
            // The object cast lets ?? choose between a string and DBNull, so a missing SiteId is
            // stored as SQL NULL.
            cmd.Parameters.AddWithValue("@siteId", @event.SiteId?.ToString() ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@eventType", @event.EventType);
            // A null payload is stored as "{}", so DequeueAsync always has a JSON object to parse.
            cmd.Parameters.AddWithValue("@payload", JsonSerializer.Serialize(@event.Payload ?? new Dictionary<string, object>()));
            cmd.Parameters.AddWithValue("@timestampUtc", @event.TimestampUtc.ToString("O"));
            // CreatedAt is the enqueue time, not the event's own timestamp, so dequeue order
            // follows arrival in the queue.
            cmd.Parameters.AddWithValue("@createdAt", DateTimeOffset.UtcNow.ToString("O"));

            await cmd.ExecuteNonQueryAsync(cancellationToken);

            _logger.LogDebug("[OfflineQueue] Enqueued event: EventId={EventId}", @event.EventId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[OfflineQueue] Failed to enqueue event: EventId={EventId}", @event.EventId);
            // Rethrows so the caller knows the event was not persisted. MarkAsProcessedAsync and
            // IncrementAttemptsAsync instead log and swallow errors.
            throw;
        }
        finally
        {
            _dbLock.Release();
        }
    }

    public async Task<List<DeviceEvent>> DequeueAsync(int maxCount, CancellationToken cancellationToken = default)
    {
        await _dbLock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = new SqliteConnection($"Data Source={_dbPath}");
            await connection.OpenAsync(cancellationToken);

            var cmd = connection.CreateCommand();
            // Attempts >= 0 excludes stopped rows (-1), and < 5 excludes exhausted ones. A retried
            // row waits 30 * 2^(Attempts-1) seconds after LastAttemptAt: Attempts 1 waits 30 s, 2
            // waits 60 s, and 4 waits 240 s. A fresh row has a NULL LastAttemptAt and is eligible
            // at once.
            cmd.CommandText = @"
                SELECT EventId, Source, DeviceId, DeviceType, SiteId, EventType, Payload, TimestampUtc
                FROM Events
                WHERE Attempts >= 0 AND Attempts < 5
                  AND (LastAttemptAt IS NULL OR julianday(LastAttemptAt) <=
                    julianday('now', '-' || (30 * (1 << (Attempts - 1))) || ' seconds'))
                ORDER BY CreatedAt ASC
                LIMIT @maxCount
            ";
            cmd.Parameters.AddWithValue("@maxCount", maxCount);

            var events = new List<DeviceEvent>();
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var payloadJson = reader.GetString(reader.GetOrdinal("Payload"));
                // With System.Text.Json, values in a Dictionary<string, object> come back as
                // JsonElement rather than their original .NET types.
                var payload = JsonSerializer.Deserialize<Dictionary<string, object>>(payloadJson) ?? new Dictionary<string, object>();

                var siteIdStr = reader.IsDBNull(reader.GetOrdinal("SiteId")) ? null : reader.GetString(reader.GetOrdinal("SiteId"));
                // TryParse returns false for null, so a NULL or unparsable SiteId becomes null.
                var siteId = Guid.TryParse(siteIdStr, out var guid) ? guid : (Guid?)null;

                // Guid.Parse and DateTimeOffset.Parse throw on malformed text. That exception
                // leaves the method uncaught, with the lock still released by the finally block.
                events.Add(new DeviceEvent(
                    Guid.Parse(reader.GetString(reader.GetOrdinal("EventId"))),
                    reader.GetString(reader.GetOrdinal("Source")),
                    reader.GetString(reader.GetOrdinal("DeviceId")),
                    reader.GetString(reader.GetOrdinal("DeviceType")),
                    siteId,
                    reader.GetString(reader.GetOrdinal("EventType")),
                    payload,
                    DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("TimestampUtc")))));
            }

            return events;
        }
        finally
        {
            _dbLock.Release();
        }
    }

    public async Task MarkAsProcessedAsync(Guid eventId, CancellationToken cancellationToken = default)
    {
        await _dbLock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = new SqliteConnection($"Data Source={_dbPath}");
            await connection.OpenAsync(cancellationToken);

            var cmd = connection.CreateCommand();
            // Deletes by EventId. An unknown id affects no rows and is not treated as an error.
            cmd.CommandText = "DELETE FROM Events WHERE EventId = @eventId";
            cmd.Parameters.AddWithValue("@eventId", eventId.ToString());

            await cmd.ExecuteNonQueryAsync(cancellationToken);

            _logger.LogDebug("[OfflineQueue] Removed processed event: EventId={EventId}", eventId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[OfflineQueue] Failed to mark event as processed: EventId={EventId}", eventId);
        }
        finally
        {
            _dbLock.Release();
        }
    }

    public async Task IncrementAttemptsAsync(Guid eventId, CancellationToken cancellationToken = default, bool stopped = false)
    {
        await _dbLock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = new SqliteConnection($"Data Source={_dbPath}");
            await connection.OpenAsync(cancellationToken);

            var cmd = connection.CreateCommand();
            // With stopped set, Attempts becomes -1 and the row is never dequeued again. Otherwise
            // Attempts is incremented, and LastAttemptAt is reset to now so the backoff restarts
            // from this attempt. The fifth failure reaches 5 and ends retries.
            cmd.CommandText = @"
                UPDATE Events 
                SET Attempts = CASE WHEN @stopped = 1 THEN -1 ELSE Attempts + 1 END, LastAttemptAt = @lastAttemptAt
                WHERE EventId = @eventId
            ";
            cmd.Parameters.AddWithValue("@eventId", eventId.ToString());
            cmd.Parameters.AddWithValue("@stopped", stopped ? 1 : 0);
            cmd.Parameters.AddWithValue("@lastAttemptAt", DateTimeOffset.UtcNow.ToString("O"));

            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[OfflineQueue] Failed to increment attempts: EventId={EventId}", eventId);
        }
        finally
        {
            _dbLock.Release();
        }
    }

    public async Task<int> GetQueueSizeAsync(CancellationToken cancellationToken = default)
    {
        await _dbLock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = new SqliteConnection($"Data Source={_dbPath}");
            await connection.OpenAsync(cancellationToken);

            var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM Events";
            // Counts every stored row, including stopped and exhausted ones that DequeueAsync
            // skips.
            return Convert.ToInt32(await cmd.ExecuteScalarAsync(cancellationToken));
        }
        finally
        {
            _dbLock.Release();
        }
    }

    /// <summary>
    /// Rows given up (Attempts -1 after a stop) or exhausted (5 attempts), which DequeueAsync no
    /// longer returns.
    /// </summary>
    public Task<int> GetFailedCountAsync(CancellationToken cancellationToken = default)
        => CountGivenUpAsync(null, cancellationToken);

    /// <summary>
    /// Returns true only while the row still exists and is stopped or exhausted. A processed
    /// (deleted) or unknown id gives false.
    /// </summary>
    public async Task<bool> IsGivenUpAsync(Guid eventId, CancellationToken cancellationToken = default)
        => await CountGivenUpAsync(eventId, cancellationToken) > 0;

    private async Task<int> CountGivenUpAsync(Guid? eventId, CancellationToken cancellationToken)
    {
        await _dbLock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = new SqliteConnection($"Data Source={_dbPath}");
            await connection.OpenAsync(cancellationToken);

            var cmd = connection.CreateCommand();
            // A NULL @eventId makes the last clause true for every row, so all given-up rows are
            // counted. With an id, the UNIQUE constraint limits the result to 0 or 1.
            cmd.CommandText = "SELECT COUNT(*) FROM Events WHERE (Attempts = @givenUp OR Attempts >= @maxAttempts) AND (@eventId IS NULL OR EventId = @eventId)";
            cmd.Parameters.AddWithValue("@givenUp", -1);
            cmd.Parameters.AddWithValue("@maxAttempts", 5);
            cmd.Parameters.AddWithValue("@eventId", (object?)eventId?.ToString() ?? DBNull.Value);
            return Convert.ToInt32(await cmd.ExecuteScalarAsync(cancellationToken));
        }
        finally
        {
            _dbLock.Release();
        }
    }

    public void Dispose()
    {
        // Only the semaphore needs disposing, because every connection is opened and disposed
        // within its own call.
        _dbLock?.Dispose();
    }
}
