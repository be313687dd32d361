/*
 * Import outcome: counts of created, updated and failed rows, plus error messages.
 */
namespace SellaNor.Models;

public class CsvImportResult
{
    public int Created { get; set; }
    public List<string> Errors { get; set; } = new();
    public int Failed { get; set; }
    public int Updated { get; set; }
}
