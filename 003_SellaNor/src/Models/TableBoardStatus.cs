/*
 * Three table board states, numbered 0 to 2; Empty is the default zero.
 */
namespace SellaNor.Models;

public enum TableBoardStatus
{
    Empty,
    Occupied,
    Reserved
}
