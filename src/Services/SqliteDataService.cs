/*
 * Stores and reads facility, device, measurement, alert and user-account rows in a SQLite file
 * kept in a data folder beside the application. The constructor fixes the file path. Initialize
 * has to run before the other methods, because it creates the six tables they query. It also fills
 * empty tables with demo rows and rewrites one fixed facility/device name pair. Each public data
 * method opens its own short-lived connection through CreateConnection, runs one parameterized
 * batch and disposes it on return, so calls share no connection or transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;
using AlneTo.Desktop.Models;

namespace AlneTo.Desktop.Services;

/// <summary>
/// Keeps no open connection between calls; the only state is the immutable path and connection
/// string set in the constructor.
/// </summary>
public sealed class SqliteDataService
{
    /// <summary>
    /// Holds only a Data Source entry, so every connection uses Microsoft.Data.Sqlite defaults,
    /// including creating the file on first open if it does not exist.
    /// </summary>
    private readonly string _connectionString;

    public SqliteDataService()
    {
        // The folder sits under the application's base directory, so the database moves with the
        // install location rather than the current working directory.
        var baseDir = Path.Combine(AppContext.BaseDirectory, "data");
        // CreateDirectory does nothing when the folder already exists; it runs here so that the
        // first Open can create the database file inside it.
        Directory.CreateDirectory(baseDir);
        DatabasePath = Path.Combine(baseDir, "alneto.db");
        _connectionString = $"Data Source={DatabasePath}";
    }

    /// <summary>
    /// Exposed so callers can show or locate the file; it is fixed for the instance's lifetime.
    /// </summary>
    public string DatabasePath { get; }

    /// <summary>
    /// Idempotent: every CREATE uses IF NOT EXISTS, and both seed steps return early when their
    /// table already has rows, so this can run on every start.
    /// </summary>
    public void Initialize()
    {
        using var connection = CreateConnection();
        connection.Open();

        using var command = connection.CreateCommand();
        // Measurements and Alerts allow NULL DeviceId and FacilityId, so rows may exist without a
        // device or facility; the history queries below rely on LEFT JOIN for that reason.
        // Timestamps are stored as TEXT.
        command.CommandText = """
CREATE TABLE IF NOT EXISTS Facilities (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Code TEXT NOT NULL,
    Description TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS Devices (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    FacilityId INTEGER NOT NULL,
    DeviceName TEXT NOT NULL,
    BrandModel TEXT NOT NULL,
    ConnectionType TEXT NOT NULL,
    Protocol TEXT NOT NULL,
    IpAddress TEXT NOT NULL,
    Port INTEGER NOT NULL,
    MeterId INTEGER NOT NULL,
    PollingIntervalSeconds INTEGER NOT NULL,
    PhaseType TEXT NOT NULL,
    Status TEXT NOT NULL,
    FOREIGN KEY(FacilityId) REFERENCES Facilities(Id)
);

CREATE TABLE IF NOT EXISTS Measurements (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    DeviceId INTEGER NULL,
    FacilityId INTEGER NULL,
    Timestamp TEXT NOT NULL,
    MetricName TEXT NOT NULL,
    Value REAL NOT NULL,
    Unit TEXT NOT NULL,
    Quality TEXT NOT NULL,
    FOREIGN KEY(DeviceId) REFERENCES Devices(Id),
    FOREIGN KEY(FacilityId) REFERENCES Facilities(Id)
);

CREATE TABLE IF NOT EXISTS Alerts (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    DeviceId INTEGER NULL,
    FacilityId INTEGER NULL,
    AlertType TEXT NOT NULL,
    Severity TEXT NOT NULL,
    Message TEXT NOT NULL,
    CreatedAt TEXT NOT NULL,
    Status TEXT NOT NULL,
    FOREIGN KEY(DeviceId) REFERENCES Devices(Id),
    FOREIGN KEY(FacilityId) REFERENCES Facilities(Id)
);

CREATE TABLE IF NOT EXISTS UserAccounts (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ExternalUserId TEXT NOT NULL UNIQUE,
    FullName TEXT NOT NULL,
    Email TEXT NOT NULL UNIQUE,
    Role TEXT NOT NULL,
    Status TEXT NOT NULL,
    CreatedAt TEXT NOT NULL,
    LastSyncAt TEXT NULL
);

CREATE TABLE IF NOT EXISTS UserDirectorySyncLog (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    DirectoryEndpoint TEXT NOT NULL,
    SyncedAt TEXT NOT NULL,
    SyncedUserCount INTEGER NOT NULL,
    Status TEXT NOT NULL
);
""";
        command.ExecuteNonQuery();

        // The seed helpers take the already-open connection, so they run after the tables above
        // exist and without opening a second connection.
        SeedIfEmpty(connection);
        SeedUsersIfEmpty(connection);
        // Runs after seeding on every start; once a matching row is rewritten its WHERE condition
        // no longer matches, so later runs change nothing.
        NormalizeLegacyDemoData(connection);
    }

    /// <summary>
    /// Returns an empty list when the table is empty; rows come back sorted by Name, not by Id.
    /// </summary>
    public List<FacilityRecord> GetFacilities()
    {
        using var connection = CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, Name, Code, Description FROM Facilities ORDER BY Name;";
        using var reader = command.ExecuteReader();

        var items = new List<FacilityRecord>();
        while (reader.Read())
        {
            items.Add(new FacilityRecord
            {
                Id = reader.GetInt32(0),
                Name = reader.GetString(1),
                Code = reader.GetString(2),
                Description = reader.GetString(3)
            });
        }
        return items;
    }

    /// <summary>
    /// The INNER JOIN drops any device whose FacilityId has no matching facility row, so such
    /// devices never appear in the list. Newest ids come first.
    /// </summary>
    public List<DeviceRecord> GetDevices()
    {
        using var connection = CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT d.Id, d.FacilityId, f.Name, d.DeviceName, d.BrandModel, d.ConnectionType, d.Protocol,
       d.IpAddress, d.Port, d.MeterId, d.PollingIntervalSeconds, d.PhaseType, d.Status
FROM Devices d
INNER JOIN Facilities f ON f.Id = d.FacilityId
ORDER BY d.Id DESC;
""";

        using var reader = command.ExecuteReader();
        var items = new List<DeviceRecord>();
        while (reader.Read())
        {
            items.Add(new DeviceRecord
            {
                Id = reader.GetInt32(0),
                FacilityId = reader.GetInt32(1),
                FacilityName = reader.GetString(2),
                DeviceName = reader.GetString(3),
                BrandModel = reader.GetString(4),
                ConnectionType = reader.GetString(5),
                Protocol = reader.GetString(6),
                IpAddress = reader.GetString(7),
                Port = reader.GetInt32(8),
                MeterId = reader.GetInt32(9),
                PollingIntervalSeconds = reader.GetInt32(10),
                PhaseType = reader.GetString(11),
                Status = reader.GetString(12)
            });
        }
        return items;
    }

    /// <summary>
    /// Returns a record built from the arguments plus the generated id, without re-reading the
    /// stored row.
    /// </summary>
    public FacilityRecord AddFacility(string name, string code, string description)
    {
        using var connection = CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO Facilities (Name, Code, Description) VALUES ($name, $code, $description);
SELECT last_insert_rowid();
""";
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$code", code);
        command.Parameters.AddWithValue("$description", description);
        // last_insert_rowid() is read on the same connection that ran the INSERT, so it returns
        // this row's id. Convert.ToInt32 throws once an id passes Int32.MaxValue.
        var id = Convert.ToInt32(command.ExecuteScalar());

        return new FacilityRecord
        {
            Id = id,
            Name = name,
            Code = code,
            Description = description
        };
    }

    /// <summary>
    /// Mutates the passed object by setting its Id and returns that same instance rather than a
    /// copy.
    /// </summary>
    public DeviceRecord AddDevice(DeviceRecord device)
    {
        using var connection = CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO Devices (
    FacilityId, DeviceName, BrandModel, ConnectionType, Protocol, IpAddress,
    Port, MeterId, PollingIntervalSeconds, PhaseType, Status)
VALUES (
    $facilityId, $deviceName, $brandModel, $connectionType, $protocol, $ipAddress,
    $port, $meterId, $pollingIntervalSeconds, $phaseType, $status);
SELECT last_insert_rowid();
""";
        command.Parameters.AddWithValue("$facilityId", device.FacilityId);
        command.Parameters.AddWithValue("$deviceName", device.DeviceName);
        command.Parameters.AddWithValue("$brandModel", device.BrandModel);
        command.Parameters.AddWithValue("$connectionType", device.ConnectionType);
        command.Parameters.AddWithValue("$protocol", device.Protocol);
        command.Parameters.AddWithValue("$ipAddress", device.IpAddress);
        command.Parameters.AddWithValue("$port", device.Port);
        command.Parameters.AddWithValue("$meterId", device.MeterId);
        command.Parameters.AddWithValue("$pollingIntervalSeconds", device.PollingIntervalSeconds);
        command.Parameters.AddWithValue("$phaseType", device.PhaseType);
        command.Parameters.AddWithValue("$status", device.Status);
        // ExecuteScalar returns the result of the trailing SELECT last_insert_rowid() in the
        // batch, which is the id of the device just inserted.
        device.Id = Convert.ToInt32(command.ExecuteScalar());
        return device;
    }

    public void AddMeasurement(MeasurementRecord measurement)
    {
        using var connection = CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO Measurements (DeviceId, FacilityId, Timestamp, MetricName, Value, Unit, Quality)
VALUES ($deviceId, $facilityId, $timestamp, $metricName, $value, $unit, $quality);
""";
        // A null DeviceId is stored as SQL NULL through DBNull.Value; the cast to object? lets the
        // ?? operator combine an int? with DBNull.
        command.Parameters.AddWithValue("$deviceId", (object?)measurement.DeviceId ?? DBNull.Value);
        command.Parameters.AddWithValue("$facilityId", (object?)measurement.FacilityId ?? DBNull.Value);
        // The round-trip "O" format keeps the full precision and the Kind/offset in the text, and
        // GetMeasurementHistory parses that text back.
        command.Parameters.AddWithValue("$timestamp", measurement.Timestamp.ToString("O"));
        command.Parameters.AddWithValue("$metricName", measurement.MetricName);
        command.Parameters.AddWithValue("$value", measurement.Value);
        command.Parameters.AddWithValue("$unit", measurement.Unit);
        command.Parameters.AddWithValue("$quality", measurement.Quality);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Follows the same pattern as AddMeasurement: nullable links become SQL NULL, and CreatedAt is
    /// stored as an "O" round-trip string.
    /// </summary>
    public void AddAlert(AlertRecord alert)
    {
        using var connection = CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO Alerts (DeviceId, FacilityId, AlertType, Severity, Message, CreatedAt, Status)
VALUES ($deviceId, $facilityId, $alertType, $severity, $message, $createdAt, $status);
""";
        command.Parameters.AddWithValue("$deviceId", (object?)alert.DeviceId ?? DBNull.Value);
        command.Parameters.AddWithValue("$facilityId", (object?)alert.FacilityId ?? DBNull.Value);
        command.Parameters.AddWithValue("$alertType", alert.AlertType);
        command.Parameters.AddWithValue("$severity", alert.Severity);
        command.Parameters.AddWithValue("$message", alert.Message);
        command.Parameters.AddWithValue("$createdAt", alert.CreatedAt.ToString("O"));
        command.Parameters.AddWithValue("$status", alert.Status);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// COUNT(*) comes back from SQLite as a 64-bit integer and is narrowed with Convert.ToInt32,
    /// which throws if the count exceeds Int32.MaxValue.
    /// </summary>
    public int GetMeasurementCount()
    {
        using var connection = CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM Measurements;";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Counts only rows whose Status equals the exact text 'Open'; the comparison is
    /// case-sensitive, so 'open' is not counted.
    /// </summary>
    public int GetOpenAlertCount()
    {
        using var connection = CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM Alerts WHERE Status = 'Open';";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// LEFT JOINs keep measurements whose device or facility link is NULL or missing, and COALESCE
    /// turns the missing name into "-". Without COALESCE, GetString would be reading a NULL column.
    /// </summary>
    public List<MeasurementHistoryItem> GetMeasurementHistory()
    {
        using var connection = CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT m.Id,
       COALESCE(f.Name, '-') AS FacilityName,
       COALESCE(d.DeviceName, '-') AS DeviceName,
       m.Timestamp,
       m.MetricName,
       m.Value,
       m.Unit,
       m.Quality
FROM Measurements m
LEFT JOIN Facilities f ON f.Id = m.FacilityId
LEFT JOIN Devices d ON d.Id = m.DeviceId
ORDER BY m.Timestamp DESC;
""";

        using var reader = command.ExecuteReader();
        var items = new List<MeasurementHistoryItem>();
        // Ordering compares the stored timestamp text, not parsed dates.
        while (reader.Read())
        {
            // DateTime.Parse reads the stored "O" text; a value written from a UTC time ends in
            // "Z" and is returned converted to local time with Kind Local.
            items.Add(new MeasurementHistoryItem
            {
                Id = reader.GetInt32(0),
                FacilityName = reader.GetString(1),
                DeviceName = reader.GetString(2),
                Timestamp = DateTime.Parse(reader.GetString(3)),
                MetricName = reader.GetString(4),
                Value = reader.GetDouble(5),
                Unit = reader.GetString(6),
                Quality = reader.GetString(7)
            });
        }
        return items;
    }

    /// <summary>
    /// Mirrors GetMeasurementHistory for alerts: unmatched or NULL links show as "-", and rows are
    /// ordered by the CreatedAt text, descending.
    /// </summary>
    public List<AlertHistoryItem> GetAlertHistory()
    {
        using var connection = CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT a.Id,
       COALESCE(f.Name, '-') AS FacilityName,
       COALESCE(d.DeviceName, '-') AS DeviceName,
       a.AlertType,
       a.Severity,
       a.Message,
       a.CreatedAt,
       a.Status
FROM Alerts a
LEFT JOIN Facilities f ON f.Id = a.FacilityId
LEFT JOIN Devices d ON d.Id = a.DeviceId
ORDER BY a.CreatedAt DESC;
""";

        using var reader = command.ExecuteReader();
        var items = new List<AlertHistoryItem>();
        while (reader.Read())
        {
            items.Add(new AlertHistoryItem
            {
                Id = reader.GetInt32(0),
                FacilityName = reader.GetString(1),
                DeviceName = reader.GetString(2),
                AlertType = reader.GetString(3),
                Severity = reader.GetString(4),
                Message = reader.GetString(5),
                CreatedAt = DateTime.Parse(reader.GetString(6)),
                Status = reader.GetString(7)
            });
        }

        return items;
    }

    /// <summary>
    /// Returns an unopened connection; the caller must open and dispose it. Each call creates a new
    /// SqliteConnection object.
    /// </summary>
    public SqliteConnection CreateConnection() => new(_connectionString);

    /// <summary>
    /// Seeds only when Facilities has zero rows, even if Devices or Measurements already hold data.
    /// The three inserts are not wrapped in a transaction, so a failure partway through leaves the
    /// earlier rows in place.
    /// </summary>
    private static void SeedIfEmpty(SqliteConnection connection)
    {
        using var check = connection.CreateCommand();
        check.CommandText = "SELECT COUNT(*) FROM Facilities;";
        var count = Convert.ToInt32(check.ExecuteScalar());
        if (count > 0)
        {
            return;
        }

        using var insertFacility = connection.CreateCommand();
        insertFacility.CommandText = """
INSERT INTO Facilities (Name, Code, Description) VALUES ('AlneTo Demo Tesisi', 'SFR-DEMO', 'Demo tesis ve enerji izleme senaryosu');
SELECT last_insert_rowid();
""";
        // The facility id from this batch feeds the device insert below, and the device id feeds
        // the measurement insert, so the three seed rows stay linked.
        var facilityId = Convert.ToInt32(insertFacility.ExecuteScalar());

        using var insertDevice = connection.CreateCommand();
        insertDevice.CommandText = """
INSERT INTO Devices (
    FacilityId, DeviceName, BrandModel, ConnectionType, Protocol, IpAddress,
    Port, MeterId, PollingIntervalSeconds, PhaseType, Status)
VALUES (
    $facilityId, 'Ana Dagitim Panosu', 'ENTES MPR-47SE', 'Ethernet', 'Modbus TCP',
    '192.168.1.50', 502, 1, 10, '3 Faz', 'Aktif');
SELECT last_insert_rowid();
""";
        insertDevice.Parameters.AddWithValue("$facilityId", facilityId);
        var deviceId = Convert.ToInt32(insertDevice.ExecuteScalar());

        using var insertMeasurement = connection.CreateCommand();
        insertMeasurement.CommandText = """
INSERT INTO Measurements (DeviceId, FacilityId, Timestamp, MetricName, Value, Unit, Quality)
VALUES ($deviceId, $facilityId, $timestamp, 'HR0', 230.0, 'raw', 'Seed');
""";
        insertMeasurement.Parameters.AddWithValue("$deviceId", deviceId);
        insertMeasurement.Parameters.AddWithValue("$facilityId", facilityId);
        // The seed measurement gets the current UTC time, so it sorts with live data in the
        // history view.
        insertMeasurement.Parameters.AddWithValue("$timestamp", DateTime.UtcNow.ToString("O"));
        insertMeasurement.ExecuteNonQuery();
    }

    /// <summary>
    /// Matches on both columns of each row (name and code, or device name and model), so a row that
    /// differs in either column is left untouched.
    /// </summary>
    private static void NormalizeLegacyDemoData(SqliteConnection connection)
    {
        using var updateFacility = connection.CreateCommand();
        updateFacility.CommandText = """
UPDATE Facilities
SET Name = 'AlneTo Demo Tesisi',
    Code = 'SFR-DEMO',
    Description = 'Demo tesis ve enerji izleme senaryosu'
WHERE Name = 'Obdalix Otomotiv' AND Code = 'ERT-MRKZ';
""";
        updateFacility.ExecuteNonQuery();

        using var updateDevice = connection.CreateCommand();
        updateDevice.CommandText = """
UPDATE Devices
SET DeviceName = 'Ana Dagitim Panosu'
WHERE DeviceName = 'Obdalix Otomotiv Ana Pano' AND BrandModel = 'ENTES MPR-47SE';
""";
        updateDevice.ExecuteNonQuery();
    }

    /// <summary>
    /// Checked separately from the facility seed, so user rows are added whenever UserAccounts is
    /// empty, regardless of the other tables.
    /// </summary>
    private static void SeedUsersIfEmpty(SqliteConnection connection)
    {
        using var check = connection.CreateCommand();
        check.CommandText = "SELECT COUNT(*) FROM UserAccounts;";
        var count = Convert.ToInt32(check.ExecuteScalar());
        if (count > 0)
        {
            return;
        }

        using var insert = connection.CreateCommand();
        // ExternalUserId and Email are UNIQUE, so this insert would fail on a non-empty table; the
        // count check above keeps it from running a second time. The second account gets a NULL
        // LastSyncAt.
        insert.CommandText = """
INSERT INTO UserAccounts (ExternalUserId, FullName, Email, Role, Status, CreatedAt, LastSyncAt)
VALUES
    ('central:admin@alneto.local', 'Sistem Yoneticisi', 'admin@alneto.local', 'Yonetici', 'Aktif', $createdAt, $lastSyncAt),
    ('central:operator@alneto.local', 'Saha Operatoru', 'operator@alneto.local', 'Operator', 'Aktif', $createdAt, NULL);
""";
        // One timestamp string serves both parameters, so the first account's CreatedAt and
        // LastSyncAt are exactly equal, and both accounts share the same CreatedAt.
        var now = DateTime.UtcNow.ToString("O");
        insert.Parameters.AddWithValue("$createdAt", now);
        insert.Parameters.AddWithValue("$lastSyncAt", now);
        insert.ExecuteNonQuery();
    }
}
