/*
 * Immutable record for one exam row holding an id, label, cells and averages; record equality
 * compares Cells by list reference, not by contents.
 */
using System.Collections.Generic;

namespace Lime.App.ViewModels;

public record JipilRowVM(int ExamId, string Exam, List<CellVM> Cells, string Avg, string AvgSub);
