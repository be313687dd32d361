/*
 * A leave record for one person: type, start and end dates, stored day count and note.
 */
namespace SellaNor.Models;

/// <summary>Personel izni; Days başlangıç ve bitiş dahil gün sayısıdır.</summary>
public class PersonnelLeave
{
    public int Id { get; set; }
    public int PersonnelId { get; set; }
    public LeaveType LeaveType { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int Days { get; set; }
    public string? Note { get; set; }

    public string TypeText => LeaveType.ToTr();
    /// <summary>
    /// Days is stored, not computed from the dates, so the text shows the saved count, e.g. a
    /// three-day leave ends with (3 gün).
    /// </summary>
    public string RangeText => $"{StartDate:dd.MM.yyyy} - {EndDate:dd.MM.yyyy} ({Days} gün)";
}
