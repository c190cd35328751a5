/*
 * Immutable record for one exam row: id, label and cells, with every other value already formatted
 * as text.
 */
using System.Collections.Generic;

namespace Lime.App.ViewModels;

public record MockRowVM(int ExamId, string Exam, List<CellVM> Cells,
    string Total, string TotalSub,
    string Change, string ChangeColor,
    string H2, string H3, string H4, string Pct);
