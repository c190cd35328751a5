using Lime.Core.Data;

namespace Lime.Core.Services;

/// <summary>학생·성적·상담·활동·편제·수강신청.</summary>
public partial class StudentService(LimeDbContext db)
{
    private readonly LimeDbContext _db = db;
}
