/*
 * Searches major guides: the keyword is trimmed and lowercased, then matched as a substring
 * against five text columns, and up to limit rows come back sorted by university, then major.
 */
using Lime.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Lime.Core.Services;

public partial class StudentService
{
    /// <summary>대학·모집단위·학과·핵심/권장 과목에 검색어가 들어간 안내를 최대 limit개.</summary>
    public async Task<List<GuideRow>> SearchGuidesAsync(string keyword, int limit)
    {
        string k = keyword.Trim().ToLowerInvariant();
        // A blank keyword or a non-positive limit returns an empty list without querying.
        if (k.Length == 0 || limit <= 0) return [];
        return await _db.MajorGuides.AsNoTracking()
            .Where(g => g.University.ToLower().Contains(k) || g.Unit.ToLower().Contains(k) || g.Major.ToLower().Contains(k)
                || g.Core.ToLower().Contains(k) || g.Rec.ToLower().Contains(k))
            .OrderBy(g => g.University).ThenBy(g => g.Major).Take(limit)
            .Select(g => new GuideRow(g.University, g.Unit, g.Major, g.Core, g.Rec, g.Note))
            .ToListAsync().ConfigureAwait(false);
    }
}
