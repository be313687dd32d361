namespace SellaNor.Models;

// Çek/Senet yönü.
public enum CheckDirection
{
    /// <summary>
    /// Only two directions exist, so any code that branches on this enum needs just these two
    /// cases.
    /// </summary>
    Alinan,    // müşteriden tahsil
    Verilen    // tedarikçiye öden
}
