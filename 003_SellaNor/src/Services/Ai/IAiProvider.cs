using SellaNor.Models;

namespace SellaNor.Services.Ai;

/// <summary>
/// Bir LLM sağlayıcısına giden soyutlama; çağıran taraf sonucu AiAnswer olarak alıyor.
/// </summary>
public interface IAiProvider
{
    /// <summary>
    /// Type identifies the provider, and Ask gets the tool registry with every call.
    /// </summary>
    AiProviderType Type { get; }
    AiAnswer Ask(string userText, AiToolRegistry tools);
}
