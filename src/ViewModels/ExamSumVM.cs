/*
 * Immutable record holding an exam's average, delta and delta colour, all as strings.
 */
namespace Lime.App.ViewModels;

public record ExamSumVM(string Exam, string Avg, string Delta, string DeltaColor);
