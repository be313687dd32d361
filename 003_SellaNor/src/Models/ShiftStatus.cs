/*
 * Two shift states: Acik is 0, the default, and Kapali is 1.
 */
namespace SellaNor.Models;

public enum ShiftStatus
{
    Acik,
    Kapali
}
