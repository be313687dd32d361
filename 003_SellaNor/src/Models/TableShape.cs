/*
 * Two table shapes: Kare is 0, the default, and Yuvarlak is 1.
 */
namespace SellaNor.Models;

public enum TableShape
{
    Kare,
    Yuvarlak
}
