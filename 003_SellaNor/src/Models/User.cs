/*
 * A user account: username, full name, password hash, active and must-change-password flags,
 * creation and last login times. It holds one RoleId and RoleName plus a Roles name list and an
 * access summary, and inherits AuditableEntity.
 */
namespace SellaNor.Models;

public class User : AuditableEntity
{
    public string? AccessSummary { get; set; }
    public DateTime CreatedAt { get; set; }
    public string FullName { get; set; } = "";
    public bool IsActive { get; set; }
    public DateTime? LastLoginAt { get; set; }
    public bool MustChangePassword { get; set; }
    public string PasswordHash { get; set; } = "";
    public int RoleId { get; set; }
    public string RoleName { get; set; } = "";
    public List<string> Roles { get; set; } = new();
    public string Username { get; set; } = "";
}
