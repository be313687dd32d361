/*
 * Bit flags that combine; for example DateRange | Search equals 17.
 */
namespace SellaNor.Models;

[Flags]
public enum ReportFilterOptions
{
    None = 0,
    DateRange = 1 << 0,
    Customer = 1 << 1,
    Branch = 1 << 2,
    Warehouse = 1 << 3,
    Search = 1 << 4
}
