/*
 * Holds the four text parts of one score-overview cell (subject, value, grade, extra) as settable
 * strings, and unlike the roster row it raises no change notifications.
 */
namespace Lime.App.ViewModels
{
    /// <summary>성적 한눈에 보기 화면의 한 칸(과목·점수·등급·추가) 편집용.</summary>
    public class ScoreCellEditVM
    {
        public ScoreCellEditVM(string subject, string value, string grade, string extra)
        {
            Subject = subject;
            Value = value;
            Grade = grade;
            Extra = extra;
        }

        public string Subject { get; set; }
        public string Value { get; set; }
        public string Grade { get; set; }
        public string Extra { get; set; }
    }
}
