/*
 * Personnel record with identity, contact, optional branch, hire date, salary and active flag.
 */
namespace SellaNor.Models;

/// <summary>Personel kartı.</summary>
public class Personnel : AuditableEntity
{
    public string Code { get; set; } = "";
    public string FullName { get; set; } = "";
    public string? Title { get; set; }
    public string? Department { get; set; }
    public string? NationalId { get; set; }
    public string? Phone { get; set; }
    /// <summary>
    /// BranchId is optional, so a person may belong to no branch.
    /// </summary>
    public int? BranchId { get; set; }
    public string? BranchName { get; set; }
    public DateTime? HireDate { get; set; }
    /// <summary>
    /// Salary is a bare decimal with no currency field of its own.
    /// </summary>
    public decimal Salary { get; set; }
    public bool IsActive { get; set; }

    /// <summary>EntityPicker lists items by their Name.</summary>
    public string Name => FullName;
}
