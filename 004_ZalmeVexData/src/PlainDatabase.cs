/*
 * Converts an unencrypted SQLite file into a keyed one in place, using SQLCipher's keyed ATTACH
 * and sqlcipher_export. EncryptIfPlain recognises a plain file by its 16-byte header and writes
 * the encrypted copy to a ".encrypting" file, carrying over user_version. It opens that copy with
 * Key and requires quick_check to return "ok" before any file is moved. The ".plain" backup name
 * lets a run interrupted mid-swap restore the original on the next call.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace ZalmeVex.Data;

/// <summary>
/// Обична (не-шифрирана) SQLite база на дискот се шифрира еднаш: се создава шифрирана
/// копија, се проверува и ја заменува оригиналната датотека.
/// </summary>
internal static class PlainDatabase
{
    /// <summary>
    /// Every unencrypted SQLite 3 file begins with these 16 bytes; a keyed file does not.
    /// </summary>
    private static ReadOnlySpan<byte> Header => "SQLite format 3\0"u8;

    public static void Key(SqliteConnection connection)
    {
        Execute(connection, $"PRAGMA key = \"{PageCodec.Spec()}\";");
    }

    public static void EncryptIfPlain(string path, ILogger? log)
    {
        // In-memory and URI data sources are left alone, since they have no plain file path to
        // swap.
        if (path.StartsWith(":memory:", StringComparison.Ordinal) ||
            path.StartsWith("file:", StringComparison.Ordinal)) return;

        var backup = path + ".plain";
        // If an earlier run moved the original aside but never put the encrypted copy in place,
        // this restores the original so the conversion starts again.
        if (!File.Exists(path) && File.Exists(backup)) File.Move(backup, path);
        if (!IsPlain(path)) return;

        log?.LogInformation("Базата {Path} не е шифрирана; се шифрира сега, еднаш.", path);
        var working = path + ".encrypting";
        // Removes a leftover working copy from an interrupted run before the export writes to that
        // path.
        File.Delete(working);

        using (var source = Open(path, SqliteOpenMode.ReadWriteCreate))
        {
            var version = Scalar(source, "PRAGMA user_version;");
            Execute(source,
                "ATTACH DATABASE @file AS encrypted KEY @key;",
                ("@file", working), ("@key", PageCodec.Spec()));
            Execute(source, "SELECT sqlcipher_export('encrypted');");
            Execute(source, $"PRAGMA encrypted.user_version = {version};");
            Execute(source, "DETACH DATABASE encrypted;");
        }

        // If the check fails the exception leaves the original file untouched, because all moves
        // come after this block.
        using (var verify = Open(working, SqliteOpenMode.ReadOnly))
        {
            Key(verify);
            var check = Scalar(verify, "PRAGMA quick_check;");
            if (!string.Equals(Convert.ToString(check), "ok", StringComparison.Ordinal))
                throw new InvalidOperationException($"Шифрираната копија на базата не помина проверка: {check}");
        }

        // Releases pooled connections that could still hold the file open during the moves.
        SqliteConnection.ClearAllPools();
        File.Move(path, backup);
        // Journal files of the plain database must not be paired with the new encrypted file.
        foreach (var suffix in new[] { "-wal", "-shm" })
            File.Delete(path + suffix);
        File.Move(working, path);
        // The backup is removed only after the encrypted file sits at the original path.
        File.Delete(backup);
        log?.LogInformation("Базата {Path} е шифрирана.", path);
    }

    private static bool IsPlain(string path)
    {
        if (!File.Exists(path)) return false;
        Span<byte> header = stackalloc byte[16];
        using var stream = File.OpenRead(path);
        // A file shorter than 16 bytes counts as not plain; ReadAtLeast with throwOnEndOfStream
        // false just returns the short count.
        return stream.ReadAtLeast(header, 16, false) == 16 && header.SequenceEqual(Header);
    }

    private static SqliteConnection Open(string path, SqliteOpenMode mode)
    {
        // Pooling is off so disposing the connection really closes the file before it is moved.
        var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }

    private static void Execute(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }

    private static object? Scalar(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }
}
