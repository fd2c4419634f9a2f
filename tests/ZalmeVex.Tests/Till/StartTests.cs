/*
 * Covers two start-up helpers. SecretProtector must round-trip a secret across instances on the
 * same machine and turn tampered or foreign text into an empty string rather than an exception.
 * DatabaseRestore must swap a parked database file into place, remove the old write-ahead log from
 * beside it, and keep the old database and its log in the backup folder.
 */
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till;

public sealed class StartTests
{
    [Fact]
    public void SecretProtector_RoundTripsAndRefusesForeignText()
    {
        var protector = SecretProtector.ForThisMachine();
        var secret = protector.Protect("till-token-42");
        Assert.NotEqual("till-token-42", secret);
        // A second ForThisMachine instance is used, which shows that decrypting does not depend on
        // the instance that encrypted.
        Assert.Equal("till-token-42", SecretProtector.ForThisMachine().Unprotect(secret));
        // Tampered or foreign text is "fetch again", never an exception.
        Assert.Equal(string.Empty, protector.Unprotect(secret[..^4] + "AAAA"));
        Assert.Equal(string.Empty, protector.Unprotect("not base64!"));
    }

    [Fact]
    public void DatabaseRestore_PutsTheParkedDatabaseInPlaceAndKeepsTheOld()
    {
        var folder = Directory.CreateTempSubdirectory("zv-restore-").FullName;
        try
        {
            var db = Path.Combine(folder, "till.db");
            var backups = Path.Combine(folder, "backup");
            File.WriteAllText(db, "old");
            // A -wal file stands beside the database so the test can check that it moves into the
            // backup with the database it belongs to.
            File.WriteAllText(db + "-wal", "old journal");
            Assert.False(DatabaseRestore.HasPending(db));
            File.WriteAllText(DatabaseRestore.PendingFile(db), "restored");
            Assert.True(DatabaseRestore.HasPending(db));

            // The time passed in goes to ApplyPending, which returns the path where the replaced
            // database was kept.
            var replaced = DatabaseRestore.ApplyPending(db, backups, new DateTime(2026, 3, 1, 9, 30, 0));

            Assert.Equal("restored", File.ReadAllText(db));
            // The old log must not stay beside the restored database.
            Assert.False(File.Exists(db + "-wal"));
            Assert.False(DatabaseRestore.HasPending(db));
            // The replaced database is kept under the backup folder, with its -wal file beside it.
            Assert.StartsWith(backups, replaced);
            Assert.Equal("old", File.ReadAllText(replaced));
            Assert.Equal("old journal", File.ReadAllText(replaced + "-wal"));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
