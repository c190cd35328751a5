/*
 * Immutable record for one group row: four text columns plus a total.
 */
namespace Lime.App.ViewModels;

public record NaesinRowVM(string Group, string S1, string S2, string S3, string S4, string Total);
