/*
 * Reads and writes user accounts in the SQLite UserAccounts table, with each method opening its
 * own connection from SqliteDataService and disposing it on return. AddUser inserts an active row
 * and reads it back through GetUser. GetUsers and GetUser both map rows through ReadUser, so their
 * column order must match it. Directory sync stamps every active user with one UTC time and logs
 * how many there were.
 */
using Microsoft.Data.Sqlite;
using AlneTo.Desktop.Models;

namespace AlneTo.Desktop.Services;

public sealed class UserManagementService
{
    private readonly SqliteDataService _dataService;

    public IReadOnlyList<string> Roles { get; } = ["Operator", "Yonetici", "Bakim Ekibi", "Izleyici"];

    /// <summary>
    /// 'Aktif' here is the same literal that AddUser writes and MarkDirectorySync filters on.
    /// </summary>
    public IReadOnlyList<string> Statuses { get; } = ["Aktif", "Pasif"];

    public UserManagementService(SqliteDataService dataService)
    {
        _dataService = dataService;
    }

    public List<UserAccountRecord> GetUsers()
    {
        using var connection = _dataService.CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        // Under SQLite's default binary text ordering, 'Aktif' rows sort before 'Pasif' ones; an
        // empty table gives an empty list.
        command.CommandText = """
        SELECT Id, ExternalUserId, FullName, Email, Role, Status, CreatedAt, LastSyncAt
        FROM UserAccounts
        ORDER BY Status, FullName;
        """;

        using var reader = command.ExecuteReader();
        var users = new List<UserAccountRecord>();

        while (reader.Read())
        {
            users.Add(ReadUser(reader));
        }

        return users;
    }

    public UserAccountRecord AddUser(string fullName, string email, string role)
    {
        var now = DateTime.UtcNow;
        using var connection = _dataService.CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        // The SELECT must share the INSERT's command and connection because last_insert_rowid is
        // tracked per connection; the INSERT returns no rows, so ExecuteScalar yields the new Id.
        command.CommandText = """
        INSERT INTO UserAccounts (ExternalUserId, FullName, Email, Role, Status, CreatedAt, LastSyncAt)
        VALUES ($externalUserId, $fullName, $email, $role, 'Aktif', $createdAt, NULL);
        SELECT last_insert_rowid();
        """;
        command.Parameters.AddWithValue("$externalUserId", CreateExternalUserId(email));
        command.Parameters.AddWithValue("$fullName", fullName.Trim());
        command.Parameters.AddWithValue("$email", email.Trim().ToLowerInvariant());
        command.Parameters.AddWithValue("$role", role);
        command.Parameters.AddWithValue("$createdAt", now.ToString("O"));

        // SQLite returns integers as long; Convert.ToInt32 narrows it to the int Id used by the
        // record.
        var id = Convert.ToInt32(command.ExecuteScalar());
        // Reads the row back on a new connection, so the caller gets the values as stored.
        return GetUser(id);
    }

    public void SetUserStatus(int userId, string status)
    {
        using var connection = _dataService.CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE UserAccounts SET Status = $status WHERE Id = $id;";
        command.Parameters.AddWithValue("$status", status);
        command.Parameters.AddWithValue("$id", userId);
        // An Id with no matching row updates nothing and raises no error, since the affected-row
        // count is discarded.
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Counts active users first, then in one batch stamps them with the same syncedAt text and
    /// logs that count, which is also returned.
    /// </summary>
    public int MarkDirectorySync(string directoryEndpoint)
    {
        var syncedAt = DateTime.UtcNow.ToString("O");
        using var connection = _dataService.CreateConnection();
        connection.Open();

        using var countCommand = connection.CreateCommand();
        countCommand.CommandText = "SELECT COUNT(*) FROM UserAccounts WHERE Status = 'Aktif';";
        var count = Convert.ToInt32(countCommand.ExecuteScalar());

        using var updateCommand = connection.CreateCommand();
        updateCommand.CommandText = """
        UPDATE UserAccounts
        SET LastSyncAt = $lastSyncAt
        WHERE Status = 'Aktif';

        INSERT INTO UserDirectorySyncLog (DirectoryEndpoint, SyncedAt, SyncedUserCount, Status)
        VALUES ($directoryEndpoint, $lastSyncAt, $syncedUserCount, 'Completed');
        """;
        updateCommand.Parameters.AddWithValue("$directoryEndpoint", directoryEndpoint.Trim());
        updateCommand.Parameters.AddWithValue("$lastSyncAt", syncedAt);
        updateCommand.Parameters.AddWithValue("$syncedUserCount", count);
        updateCommand.ExecuteNonQuery();

        return count;
    }

    /// <summary>
    /// Throws InvalidOperationException when no row has the Id, so it never returns null.
    /// </summary>
    private UserAccountRecord GetUser(int id)
    {
        using var connection = _dataService.CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = """
        SELECT Id, ExternalUserId, FullName, Email, Role, Status, CreatedAt, LastSyncAt
        FROM UserAccounts
        WHERE Id = $id;
        """;
        command.Parameters.AddWithValue("$id", id);

        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            throw new InvalidOperationException("Kullanici kaydi bulunamadi.");
        }

        return ReadUser(reader);
    }

    /// <summary>
    /// Reads columns by ordinal 0 to 7, so both SELECTs must list them in this order; a NULL
    /// LastSyncAt maps to null, and DateTime.Parse turns text ending in Z into local time.
    /// </summary>
    private static UserAccountRecord ReadUser(SqliteDataReader reader)
    {
        return new UserAccountRecord
        {
            Id = reader.GetInt32(0),
            ExternalUserId = reader.GetString(1),
            FullName = reader.GetString(2),
            Email = reader.GetString(3),
            Role = reader.GetString(4),
            Status = reader.GetString(5),
            CreatedAt = DateTime.Parse(reader.GetString(6)),
            LastSyncAt = reader.IsDBNull(7) ? null : DateTime.Parse(reader.GetString(7))
        };
    }

    /// <summary>
    /// Two emails that differ only in case or surrounding spaces give the same id.
    /// </summary>
    private static string CreateExternalUserId(string email)
    {
        var normalized = email.Trim().ToLowerInvariant();
        return $"central:{normalized}";
    }
}
