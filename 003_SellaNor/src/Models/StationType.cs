/*
 * Two station kinds: Mutfak is 0, the default, and Bar is 1.
 */
namespace SellaNor.Models;

public enum StationType
{
    Mutfak,
    Bar
}
