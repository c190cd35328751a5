/*
 * Runs one screen that can do three things: create the encrypted local vault and link an online
 * account, unlock an existing vault, or change the vault password. The constructor picks the
 * starting mode from the state of the database. EnterSetup, EnterUnlock and ToggleChange keep
 * IsSetup, IsUnlock and IsChange so that only one is true at a time. SubmitAsync sends each submit
 * to SetupAsync, ChangeAsync or UnlockAsync based on those flags. Each path reports progress
 * through Fail, Info and Ok, sets Program.SessionPassword before opening the database, and raises
 * Succeeded only when it finishes successfully.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lime.Core.Data;
using Lime.Core.Models;
using Lime.Core.Services;

namespace Lime.App.ViewModels;

/// <summary>
/// 설정과 잠금해제를 한 화면에서.
/// </summary>
public partial class LoginViewModel : ViewModelBase
{
    [ObservableProperty] private string name = "", email = "", accountEmail = "";
    [ObservableProperty] private bool hasAccount; // true면 로그인 모드(있어요), false면 가입 모드(없어요)
    [ObservableProperty] private string accountToggleText = "이미 계정이 있어요";
    [ObservableProperty] private bool seedDemo = true;
    [ObservableProperty] private string password = "", confirm = "", current = "";
    [ObservableProperty] private string status = "", statusColor = "#898781";
    [ObservableProperty] private bool busy, isSetup, isUnlock, isChange;
    [ObservableProperty] private string headline = "", subText = "";

    /// <summary>
    /// Set only when the existing vault opens with the built-in "dev-pilot" password, so that
    /// SetupAsync re-keys that file instead of starting fresh.
    /// </summary>
    private readonly bool legacyDev;
    private readonly string dbPath = Program.DbPath;

    [RelayCommand]
    private void ToggleAccountMode()
    {
        // Only SetupAsync reads HasAccount: it decides whether a server account is registered and
        // whether Confirm is checked.
        HasAccount = !HasAccount;
        AccountToggleText = HasAccount ? "계정이 없어요 — 새로 가입" : "이미 계정이 있어요";
    }

    /// <summary>
    /// Raised after the short pause at the end of a successful setup, unlock or change, and never
    /// after a Fail.
    /// </summary>
    public event Action? Succeeded;

    public LoginViewModel()
    {
        // The checks run in order: a missing database leads to setup, a vault that opens with the
        // built-in password leads to legacy setup, and anything else leads to unlock.
        if (!VaultService.DbExists(dbPath))
        {
            EnterSetup("시작하기",
                "가입 하나로 끝 — 이 비밀번호가 로그인이자 학생 데이터 암호화 키입니다.\n" +
                "잊어버리면 계정은 사이트에서 재설정되지만, 이 컴퓨터의 학생 데이터는 백업 없이는 복구할 수 없습니다.");
        }
        else if (VaultService.TryOpen(dbPath, "dev-pilot"))
        {
            // 개발판 저장소(공개 키) → 사용자 비밀번호 설정으로 전환
            legacyDev = true;
            EnterSetup("보안 강화",
                "데이터 보관함에 비밀번호를 설정해주세요.\n" +
                "설정 즉시 파일 전체가 새 키로 재암호화됩니다.");
        }
        else
        {
            EnterUnlock();
            AccountEmail = LicenseService.SavedEmail(dbPath); // 결과 표시에 쓸 계정 이메일
        }
    }

    private void EnterSetup(string head, string sub)
    {
        IsSetup = true; IsUnlock = false; IsChange = false;
        Headline = head; SubText = sub;
    }

    private void EnterUnlock()
    {
        IsSetup = false; IsUnlock = true; IsChange = false;
        Headline = "잠금 해제"; SubText = "학생 데이터는 이 컴퓨터의 암호화 보관함에만 있습니다.";
    }

    [RelayCommand]
    private void ToggleChange()
    {
        // Leaving change mode always returns to unlock, never to setup.
        if (IsChange) { EnterUnlock(); return; }
        IsSetup = false; IsUnlock = false; IsChange = true;
        Headline = "비밀번호 변경";
        SubText = "계정과 보관함 비밀번호를 함께 바꿉니다 (인터넷 필요).\n보관함 전체가 새 키로 재암호화됩니다.";
        Status = "";
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task SubmitAsync()
    {
        // Busy is cleared in finally, so an exception from the awaited step still re-enables the
        // form.
        Busy = true;
        try
        {
            if (IsSetup) await SetupAsync();
            else if (IsChange) await ChangeAsync();
            else await UnlockAsync();
        }
        finally { Busy = false; }
    }

    private async System.Threading.Tasks.Task SetupAsync()
    {
        string em = Email.Trim();
        // The only format check is that an '@' is present, so "a@b" passes.
        if (!em.Contains('@')) { Fail("이메일을 확인해주세요"); return; }
        if (Password.Length < 8) { Fail("비밀번호는 8자 이상으로 해주세요 (이 하나가 데이터·계정·백업을 모두 지킵니다)"); return; }
        // Confirm is compared only when registering, because an existing account's password is
        // checked by ConnectAsync instead.
        if (!HasAccount && Password != Confirm) { Fail("비밀번호 확인이 일치하지 않습니다"); return; }

        Info(HasAccount ? "계정 확인 중…" : "가입 중…");
        // An InvalidOperationException shows its own message, and any other exception is reported
        // as a connection problem. In both cases the vault is left untouched.
        try
        {
            if (!HasAccount)
                await LicenseService.RegisterAsync(em, Password);          // 가입 단계에서만 서버 계정 생성
            await LicenseService.ConnectAsync(dbPath, em, Password);       // 검증 후 연결 설정 저장
        }
        catch (InvalidOperationException ex) { Fail(ex.Message); return; }
        catch { Fail("서버에 연결할 수 없습니다 — 인터넷 연결을 확인해주세요 (가입에는 인터넷이 필요합니다)"); return; }

        Info("보관함 준비 중…");
        await System.Threading.Tasks.Task.Run(() =>
        {
            // Re-keying happens before SessionPassword is set and the database is opened, so the
            // session opens a file that already uses the new password.
            if (legacyDev)
                VaultService.ChangePassword(dbPath, "dev-pilot", Password); // 키 교체+전체 재암호화
            Program.SessionPassword = Password;
            using var db = Program.OpenDb();
            Program.PrepareDb(db);
            if (SeedDemo)
                SeedData.SeedAsync(db).GetAwaiter().GetResult();           // 데모로 시작
            else if (!db.AppSettings.Any(a => a.Key == "seed.disabled"))
                db.AppSettings.Add(new AppSetting { Key = "seed.disabled", Value = "1" }); // 재실행 시 데모 자동 생성 방지
            // 교사 이름 저장 (비워두면 '선생님')
            string tn = Name.Trim().Length > 0 ? Name.Trim() : "선생님";
            // This is an upsert. For example, a Name of "  " trims to empty and is stored as
            // "선생님".
            var tk = db.AppSettings.FirstOrDefault(a => a.Key == "teacher.name");
            if (tk == null) db.AppSettings.Add(new AppSetting { Key = "teacher.name", Value = tn });
            else tk.Value = tn;
            // This save also persists the seed.disabled row added above.
            db.SaveChanges();
            // 계정 이메일(로컬) 저장
            var ek = db.AppSettings.FirstOrDefault(a => a.Key == "account.email");
            if (ek == null) db.AppSettings.Add(new AppSetting { Key = "account.email", Value = em });
            else ek.Value = em;
            db.SaveChanges();
            // The audit label tells a re-encrypted legacy vault apart from a fresh setup.
            AuditService.Log(db, legacyDev ? "비밀번호설정(기존DB재암호화)" : "초기설정", null);
        });
        // Reloaded after ConnectAsync has saved the connection settings.
        LicenseService.Current = LicenseService.LoadSaved(dbPath);
        Ok("✓ 비밀번호가 설정됐어요 — 시작합니다");
        // The pause keeps the success message visible before the view moves on.
        await System.Threading.Tasks.Task.Delay(350);
        Succeeded?.Invoke();
    }

    private async System.Threading.Tasks.Task UnlockAsync()
    {
        // While a delay is pending, the password is neither tried nor counted as a failure.
        int wait = VaultService.NextDelaySeconds(dbPath);
        if (wait > 0) { Fail($"시도가 너무 잦습니다 — {wait}초 후 다시 시도해주세요"); return; }
        Info("여는 중…");
        // The password is copied so the background task uses the value from submit time.
        string pw = Password;
        bool ok = await System.Threading.Tasks.Task.Run(() => VaultService.TryOpen(dbPath, pw));
        if (!ok)
        {
            // The count is read after recording, so a third wrong entry shows "연속 3회".
            VaultService.RecordFail(dbPath);
            int fails = VaultService.FailCount(dbPath);
            Fail($"비밀번호가 맞지 않습니다 (연속 {fails}회)");
            return;
        }
        // The count is read before the reset so the audit can note it. For example, 2 earlier
        // failures becomes "직전 실패 2회".
        int priorFails = VaultService.FailCount(dbPath);
        VaultService.ResetFails(dbPath);
        Program.SessionPassword = pw;
        await System.Threading.Tasks.Task.Run(() =>
        {
            using var db = Program.OpenDb();
            Program.PrepareDb(db);
            AuditService.Log(db, "잠금해제", priorFails > 0 ? $"직전 실패 {priorFails}회" : null);
        });
        LicenseService.Current = LicenseService.LoadSaved(dbPath); // 서버 라이브 크로스체크용
        Ok("✓ 열렸습니다");
        await System.Threading.Tasks.Task.Delay(250);
        Succeeded?.Invoke();
    }

    private async System.Threading.Tasks.Task ChangeAsync()
    {
        if (Password.Length < 8) { Fail("새 비밀번호는 8자 이상으로 해주세요"); return; }
        if (Password != Confirm) { Fail("새 비밀번호 확인이 일치하지 않습니다"); return; }
        string cur = Current;
        // The current password is checked against the vault before the server is contacted, so a
        // wrong one never reaches the account change. The unlock delay and fail count apply here
        // as they do when unlocking.
        int wait = VaultService.NextDelaySeconds(dbPath);
        if (wait > 0) { Fail($"시도가 너무 잦습니다 — {wait}초 후 다시 시도해주세요"); return; }
        bool ok = await System.Threading.Tasks.Task.Run(() => VaultService.TryOpen(dbPath, cur));
        // A wrong current password counts toward the same fail counter and delay as unlocking.
        if (!ok) { VaultService.RecordFail(dbPath); Fail("현재 비밀번호가 맞지 않습니다"); return; }

        // 저장된 계정이 있으면 서버 계정 비밀번호를 lockstep 변경 — 실패하면 로컬 재암호화로 가지 않는다
        // (계정과 보관함 비밀번호가 어긋나지 않도록, 인터넷 없으면 변경 금지)
        string acct = LicenseService.SavedEmail(dbPath);
        // With no saved email, the server step is skipped and only the vault is re-keyed.
        if (acct.Length > 0)
        {
            Info("계정 비밀번호 변경 중…");
            // Both catches return before any re-encryption, so the vault and the account stay on
            // the same password.
            try { await LicenseService.ChangeAccountPasswordAsync(acct, cur, Password); }
            catch (InvalidOperationException)
            { Fail("사이트 계정 비밀번호가 지금 비밀번호와 달라요 — 사이트에서 '비밀번호 찾기'로 이 보관함 비밀번호와 같게 맞춘 뒤 다시 시도해주세요"); return; }
            catch { Fail("서버에 연결할 수 없습니다 — 비밀번호 변경은 계정과 보관함을 함께 바꾸므로 인터넷이 필요합니다"); return; }
        }

        Info("재암호화 중…");
        string pw = Password;
        await System.Threading.Tasks.Task.Run(() =>
        {
            // The vault is re-keyed before the new SessionPassword is used to open the database.
            VaultService.ChangePassword(dbPath, cur, pw);
            Program.SessionPassword = pw;
            using var db = Program.OpenDb();
            Program.PrepareDb(db);
            AuditService.Log(db, "비밀번호변경", null);
        });
        // Failures are reset only after a successful change.
        VaultService.ResetFails(dbPath);
        LicenseService.Current = LicenseService.LoadSaved(dbPath);
        Ok("✓ 변경 완료 — 시작합니다");
        await System.Threading.Tasks.Task.Delay(350);
        Succeeded?.Invoke();
    }

    /// <summary>
    /// The three helpers set the text and colour together, and only Fail adds the warning prefix.
    /// </summary>
    private void Fail(string msg) { Status = "⚠ " + msg; StatusColor = "#d03b3b"; }
    private void Info(string msg) { Status = msg; StatusColor = "#52514e"; }
    private void Ok(string msg) { Status = msg; StatusColor = "#006300"; }
}
