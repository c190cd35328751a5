/*
 * Immutable record for a match row whose verdict colours are plain strings, plus a two-string
 * pair.
 */
namespace Lime.App.ViewModels;

public record UnivMatchVM(string Univ, string Unit, string Track, string Ratio, string Avg, string Cut,
                          string Verdict, string VerdictBg, string VerdictFg);

public record KVVM(string K, string V);
