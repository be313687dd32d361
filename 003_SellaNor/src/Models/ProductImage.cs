/*
 * One product image; Image starts as an empty array rather than null.
 */
namespace SellaNor.Models;

public class ProductImage
{
    public int Id { get; set; }
    public byte[] Image { get; set; } = Array.Empty<byte>();
    public bool IsMain { get; set; }
    public int ProductId { get; set; }
    public int SortOrder { get; set; }
}
