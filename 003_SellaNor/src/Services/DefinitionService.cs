using SellaNor.Models;

namespace SellaNor.Services;

/// <summary>Tanım listelerinin aktif kayıtları: her tür kendi servisinden okunur.</summary>
public class DefinitionService
{
    public List<T> GetActive<T>()
    {
        if (typeof(T) == typeof(Currency))
            return new CurrencyService().GetAll().Where(c => c.IsActive).Cast<T>().ToList();
        throw new NotSupportedException($"{typeof(T).Name} için tanım listesi yok.");
    }
}
