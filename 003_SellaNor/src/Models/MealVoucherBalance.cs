/*
 * Pairs an account Id and name with its balance; ToString prints both, balance to two decimals,
 * without currency.
 */
namespace SellaNor.Models;

/// <summary>Bir yemek çeki hesabının bakiyesi.</summary>
public class MealVoucherBalance
{
    public int AccountId { get; set; }
    public string Name { get; set; } = "";
    public decimal Balance { get; set; }

    public override string ToString() => $"{Name}: {Balance:N2}";
}
