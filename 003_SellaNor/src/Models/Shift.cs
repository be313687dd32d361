/*
 * A kiosk shift in a branch. It records who opened and closed it and when, the opening float, the
 * counted closing cash, a note and a status.
 */
namespace SellaNor.Models;

public class Shift
{
    public int Id { get; set; }
    public int BranchId { get; set; }
    public DateTime? ClosedAt { get; set; }
    public int? ClosedBy { get; set; }
    public decimal? ClosingCounted { get; set; }
    public int KioskNo { get; set; }
    public string? Note { get; set; }
    public DateTime OpenedAt { get; set; }
    public int? OpenedBy { get; set; }
    public decimal OpeningFloat { get; set; }
    public ShiftStatus Status { get; set; }
    /// <summary>
    /// ToLocalTime treats an Unspecified Kind as UTC and leaves a Local value unchanged, so the
    /// shown time depends on how OpenedAt was loaded.
    /// </summary>
    public string OpenedAtText => OpenedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    public string OpeningFloatText => $"₺{OpeningFloat:N2}";
}
