/*
 * A named base URL and model pair for the OpenAI-compatible provider. All is a fixed, read-only
 * list of four presets, two on the local machine and two public services.
 */
namespace SellaNor.Services.Ai;

/// <summary>Özel (OpenAI uyumlu) sağlayıcı için hazır adres/model seçenekleri.</summary>
public class AiPreset
{
    public string Name { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public string Model { get; set; } = "";

    /// <summary>
    /// Built once per process and shared; callers read it and should not change the entries.
    /// </summary>
    public static IReadOnlyList<AiPreset> All { get; } = new List<AiPreset>
    {
        new() { Name = "Ollama (bu bilgisayar)", BaseUrl = "http://localhost:11434", Model = "llama3.1" },
        new() { Name = "LM Studio (bu bilgisayar)", BaseUrl = "http://localhost:1234", Model = "local-model" },
        new() { Name = "OpenRouter", BaseUrl = "https://openrouter.ai/api", Model = "openai/gpt-4o-mini" },
        new() { Name = "Groq", BaseUrl = "https://api.groq.com/openai", Model = "llama-3.1-8b-instant" },
    };

    /// <summary>
    /// Returns Name so a list control shows the preset's label.
    /// </summary>
    public override string ToString() => Name;
}
