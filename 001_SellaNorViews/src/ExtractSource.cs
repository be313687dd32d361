namespace SellaNor.Views;

/// <summary>ExtractWindow'un açılış türü (TypeCombo sırası).</summary>
public static class ExtractSource
{
    public const int Cash = 0;
    public const int Pos = 1;
    public const int Bank = 2;
    public const int MealVoucher = 3;
}
