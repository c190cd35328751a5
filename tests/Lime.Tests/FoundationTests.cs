/*
 * Tests the vault's password handling and unlock delay, and the Hangul-to-QWERTY key converter,
 * through static calls. Each vault test uses a fresh TestVault database.
 */
using Lime.Core.Services;

namespace Lime.Tests;

public class FoundationTests
{
    [Fact]
    public void Vault_refuses_wrong_password_and_rekey_leaves_only_the_new_one()
    {
        using var v = new TestVault();
        Assert.True(VaultService.DbExists(v.DbPath));
        // Opening must fail with a wrong password but succeed with the right one. After
        // ChangePassword, only the new password opens the same file.
        Assert.True(VaultService.TryOpen(v.DbPath, TestVault.Password));
        Assert.False(VaultService.TryOpen(v.DbPath, "wrong"));

        VaultService.ChangePassword(v.DbPath, TestVault.Password, "new-password");
        Assert.False(VaultService.TryOpen(v.DbPath, TestVault.Password));
        Assert.True(VaultService.TryOpen(v.DbPath, "new-password"));
    }

    [Fact]
    public void Unlock_wait_grows_with_failures_and_resets()
    {
        using var v = new TestVault();
        // With zero, one and two recorded failures the delay must be zero. After the third failure
        // it must be positive, and the fourth failure must make it larger still.
        for (int i = 0; i < 3; i++) { Assert.Equal(0, VaultService.NextDelaySeconds(v.DbPath)); VaultService.RecordFail(v.DbPath); }
        int first = VaultService.NextDelaySeconds(v.DbPath);
        VaultService.RecordFail(v.DbPath);
        Assert.Equal(4, VaultService.FailCount(v.DbPath));
        Assert.True(first > 0 && VaultService.NextDelaySeconds(v.DbPath) > first);
        VaultService.ResetFails(v.DbPath);
        Assert.Equal(0, VaultService.FailCount(v.DbPath));
        Assert.Equal(0, VaultService.NextDelaySeconds(v.DbPath));
    }

    [Fact]
    public void HangulQwerty_splits_compound_vowels_and_finals_and_keeps_other_text()
    {
        // 왜 = ㅇ+ㅙ(h,o), 닭 = ㄷ+ㅏ+ㄺ(f,r)
        Assert.Equal("dhoekfr1!", HangulQwerty.Convert("왜닭1!"));
        Assert.Equal("rk", HangulQwerty.Convert("ㄱㅏ"));
        // A word that mixes full syllables with a lone jamo must come out with no Hangul left, so
        // standalone jamo are mapped as well as syllables.
        Assert.False(HangulQwerty.ContainsHangul(HangulQwerty.Convert("비밀번호ㅎ")));
        Assert.Equal("abc 123", HangulQwerty.Convert("abc 123"));
    }
}
