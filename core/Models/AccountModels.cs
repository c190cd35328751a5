namespace Lime.Core.Models;

/// <summary>
/// 계정 요금제 상태 — 홈 화면의 요금제 문구가 읽는다. DaysLeft는 마지막 서버 확인 뒤 인터넷 없이 남은 날수.
/// </summary>
public sealed record LicenseStatus(string Email, string Tier, bool IsEarlyAccess, int DaysLeft)
{
    /// <summary>연결하지 않은 무료 상태.</summary>
    public static readonly LicenseStatus Free = new("", "free", false, 0);

    public bool IsStandardUp => Tier is "standard" or "pro";
    public string TierLabel => Tier switch { "standard" => "스탠다드", "pro" => "프로", _ => "무료" };
}
