using Microsoft.Data.Sqlite;

namespace TouchPOS.Data;

/// <summary>Helper extensions for SQLite connections.</summary>
internal static class SqliteExtensions
{
    /// <summary>
    /// The command is disposed before returning, and an empty parameters array runs the SQL
    /// unparameterised.
    /// </summary>
    public static void ExecuteNonQuery(this SqliteConnection conn, string sql,
        params SqliteParameter[] parameters)
        => conn.ExecuteNonQuery(null, sql, parameters);

    /// <summary>The same, for a connection with a pending transaction, which every command on it
    /// must name.</summary>
    public static void ExecuteNonQuery(this SqliteConnection conn, SqliteTransaction? tx, string sql,
        params SqliteParameter[] parameters)
    {
        using var cmd = new SqliteCommand(sql, conn, tx);
        cmd.Parameters.AddRange(parameters);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The cast is direct, so T must match the provider's result type; integers come back as long.
    /// </summary>
    public static T? ExecuteScalar<T>(this SqliteConnection conn, string sql,
        params SqliteParameter[] parameters)
    {
        using var cmd = new SqliteCommand(sql, conn);
        cmd.Parameters.AddRange(parameters);
        return (T?)cmd.ExecuteScalar();
    }
}
