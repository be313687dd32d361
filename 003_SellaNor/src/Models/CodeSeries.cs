/*
 * Numbering series for one CodeSeriesType. Its BranchId is nullable, so a series may have no
 * branch. Format builds a code from Prefix and Padding for a given number, and NextNumber holds
 * the number stored for the series.
 */
namespace SellaNor.Models;

public class CodeSeries : AuditableEntity
{
    public int? BranchId { get; set; }
    public string? BranchName { get; set; }
    public CodeSeriesType EntityType { get; set; }
    public bool IsActive { get; set; }
    public int NextNumber { get; set; }
    /// <summary>
    /// Values below 1 are treated as 1 by Format, so the number still prints in full.
    /// </summary>
    public int Padding { get; set; }
    public string? Prefix { get; set; }

    /// <summary>Prefix + number zero-padded to Padding (at least 1), e.g. "FT" / 6 / 42 → "FT000042".</summary>
    public string Format(int number) => (Prefix ?? "") + number.ToString().PadLeft(Math.Max(1, Padding), '0');
}
