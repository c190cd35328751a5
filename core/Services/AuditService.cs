using Lime.Core.Data;

namespace Lime.Core.Services;

/// <summary>열람·변경 감사 기록 — 기록 실패가 본 작업을 막지 않도록 예외를 삼킨다.</summary>
public static class AuditService
{
    public static void Log(LimeDbContext db, string action, string? detail)
    {
        try
        {
            db.AuditLogs.Add(new AuditLog { At = DateTime.Now, Action = action, Detail = detail });
            db.SaveChanges();
        }
        catch (Exception) { }
    }
}
