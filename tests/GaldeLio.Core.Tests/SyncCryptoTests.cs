/*
 * Checks the sync layer's passphrase keys, locked values and key checks. A key derived from a
 * passphrase and salt is deterministic. Locking is randomised and bound to a purpose string.
 * Unlock returns null rather than throwing on a wrong key, a wrong purpose, or input that is too
 * short or not Base64, while a bad salt throws.
 */
using System.Text;
using GaldeLio.Core.Sync;

namespace GaldeLio.Core.Tests;

public class SyncCryptoTests
{
    [Fact]
    public void LockedValuesOpenOnlyWithTheirKeyAndPurpose()
    {
        var salt = SyncCrypto.NewSalt();
        var key = SyncCrypto.Key("pass phrase", salt);
        Assert.Equal(key, SyncCrypto.Key("pass phrase", salt));
        var wrong = SyncCrypto.Key("pass phrase!", salt);
        var locked = SyncCrypto.Lock(Encoding.UTF8.GetBytes("secret"), key, "ID-1");
        // Locking the same value twice gives different text, so the output carries fresh
        // randomness each time.
        Assert.NotEqual(locked, SyncCrypto.Lock(Encoding.UTF8.GetBytes("secret"), key, "ID-1"));
        Assert.Equal("secret", Encoding.UTF8.GetString(SyncCrypto.Unlock(locked, key, "ID-1")!));
        Assert.Null(SyncCrypto.Unlock(locked, wrong, "ID-1"));
        Assert.Null(SyncCrypto.Unlock(locked, key, "ID-2"));
        Assert.Null(SyncCrypto.Unlock("AAAA", key, "ID-1"));
        Assert.Null(SyncCrypto.Unlock("%%", key, "ID-1"));

        // The check lets a later key be tested against this one without anything being unlocked.
        var check = SyncCrypto.MakeCheck(key);
        Assert.True(SyncCrypto.IsRight(key, check));
        Assert.False(SyncCrypto.IsRight(wrong, check));
        Assert.Throws<SyncException>(() => SyncCrypto.Key("x", "not base64!"));
    }
}
