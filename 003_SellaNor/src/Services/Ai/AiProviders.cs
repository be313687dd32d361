/*
 * Answers a user question with one of three IAiProvider kinds. Each provider first asks
 * AiToolRegistry for a tool whose keywords match. LocalAiProvider returns that tool's answer as
 * is, or a help text listing every tool. The remote providers run the tool, add its plain-text
 * data to a system prompt and let Complete call a chat API over one shared HttpClient. Send turns
 * a non-success HTTP status into InvalidOperationException. The Claude and OpenAI-compatible
 * subclasses differ only in URL, headers, payload shape and where the reply text sits in the JSON.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SellaNor.Models;

namespace SellaNor.Services.Ai;

/// <summary>
/// Yerel sağlayıcı: uzak model kullanmaz; soruyu araç kaydındaki bir araçla eşleştirip işletme
/// verisinden yanıtlar. Eşleşme yoksa sorulabilecekleri listeler.
/// </summary>
public class LocalAiProvider : IAiProvider
{
    public AiProviderType Type => AiProviderType.Local;

    /// <summary>
    /// Match returns null when no keyword occurs; then the help text lists each tool description on
    /// its own line.
    /// </summary>
    public AiAnswer Ask(string userText, AiToolRegistry tools)
    {
        var tool = tools.Match(userText);
        // The tool's answer, including its table, is returned unchanged.
        if (tool != null) return tool.Run(userText);
        return new AiAnswer
        {
            Text = "Yerel asistan şu soruları yanıtlayabilir:\n" + tools.Describe() +
                   "Serbest sorular için AI ayarlarından bir bulut sağlayıcı (Claude/OpenAI/Özel) seçin."
        };
    }
}

/// <summary>Uzak (HTTP) sağlayıcıların ortak kısmı: soruya uyan aracın verisini bağlam olarak ekler.</summary>
public abstract class RemoteAiProvider : IAiProvider
{
    /// <summary>Tüm sağlayıcılar tek HttpClient'ı paylaşır; her istek 90 saniyeyle sınırlı.</summary>
    protected static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(90) };

    /// <summary>
    /// Values are stored as given; each subclass applies its own defaults or limits when it builds
    /// a request.
    /// </summary>
    protected RemoteAiProvider(string? apiKey, string? model, double temperature)
    {
        ApiKey = apiKey;
        Model = model;
        Temperature = temperature;
    }

    protected string? ApiKey { get; }
    protected string? Model { get; }
    protected double Temperature { get; }

    public abstract AiProviderType Type { get; }

    public AiAnswer Ask(string userText, AiToolRegistry tools)
    {
        // Soruya uyan araç varsa verisi önce yerelde okunur; model bu veriyle yanıtlar, tablo aynen gösterilir.
        var tool = tools.Match(userText);
        // Run is called only when a tool matched. Otherwise data stays null and no business data
        // block is sent.
        AiAnswer? data = tool?.Run(userText);
        var system = new StringBuilder()
            .Append("Sen SellaNor restoran/POS yazılımının asistanısın. Kısa ve Türkçe yanıt ver. ")
            .Append("İşletme verisi verilmişse yalnızca ona dayan, uydurma.\n")
            .Append("Yerelde yanıtlanabilen sorular:\n").Append(tools.Describe());
        // The tool is non-null here, because data can be non-null only when a tool matched.
        if (data != null)
            system.Append("\nİşletme verisi (").Append(tool!.Name).Append("):\n").Append(AiToolRegistry.ToPlainText(data));
        // Complete blocks and can throw (HTTP error, missing key, bad JSON). Such exceptions leave
        // Ask without an answer.
        string text = Complete(system.ToString(), userText);
        // The text comes from the model, but the table is the tool's own, so the numbers shown
        // never pass through the model.
        return new AiAnswer { Text = text, Table = data?.Table };
    }

    /// <summary>Sağlayıcının sohbet API'sini çağırır ve yanıt metnini döndürür.</summary>
    protected abstract string Complete(string system, string userText);

    /// <summary>
    /// The blocking HttpClient.Send is used. The whole body is read before the status check, so an
    /// error message can quote it.
    /// </summary>
    protected static string Send(HttpRequestMessage req)
    {
        using var resp = Http.Send(req);
        string body = new StreamReader(resp.Content.ReadAsStream()).ReadToEnd();
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"AI sağlayıcısı hata döndürdü ({(int)resp.StatusCode}): {Shorten(body)}");
        return body;
    }

    /// <summary>
    /// Strings up to 300 characters pass through; longer ones keep 300 and gain an ellipsis.
    /// </summary>
    protected static string Shorten(string s) => s.Length > 300 ? s[..300] + "…" : s;

    /// <summary>
    /// Trailing slashes on the base are removed, so a base ending in "/" plus "/v1/messages" keeps
    /// a single slash.
    /// </summary>
    protected static string Join(string baseUrl, string path) => baseUrl.TrimEnd('/') + path;
}

/// <summary>Anthropic Claude — Messages API (POST {BaseUrl}/v1/messages).</summary>
public class ClaudeAiProvider : RemoteAiProvider
{
    public const string DefaultBaseUrl = "https://api.anthropic.com";
    public const string DefaultModel = "claude-sonnet-4-5";
    private readonly string _baseUrl;

    public ClaudeAiProvider(string? apiKey, string? model, double temperature, string? baseUrl = null)
        : base(apiKey, model, temperature)
    {
        // A blank base URL falls back to DefaultBaseUrl; otherwise surrounding whitespace is
        // trimmed.
        _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim();
    }

    public override AiProviderType Type => AiProviderType.Claude;

    protected override string Complete(string system, string userText)
    {
        // The key is checked per call rather than in the constructor, so the provider can be built
        // before a key is set.
        if (string.IsNullOrWhiteSpace(ApiKey)) throw new InvalidOperationException("Claude API anahtarı tanımlı değil (AI Ayarları).");
        // The reply is capped at 1024 tokens, and the system text goes in its own field rather
        // than as a message.
        var payload = new JsonObject
        {
            ["model"] = string.IsNullOrWhiteSpace(Model) ? DefaultModel : Model,
            ["max_tokens"] = 1024,
            // Claude 0–1 aralığını kabul eder; ayar kaydırıcısı 0–2'dir.
            ["temperature"] = Math.Clamp(Temperature, 0, 1),
            ["system"] = system,
            ["messages"] = new JsonArray { new JsonObject { ["role"] = "user", ["content"] = userText } }
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, Join(_baseUrl, "/v1/messages"))
        {
            Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json")
        };
        // Claude takes the key in x-api-key rather than a Bearer header, plus a required API
        // version header.
        req.Headers.Add("x-api-key", ApiKey);
        req.Headers.Add("anthropic-version", "2023-06-01");
        // JsonNode.Parse throws on a body that is not JSON.
        var json = JsonNode.Parse(Send(req));
        // Only blocks whose type is "text" are kept. A missing content node yields no parts, and a
        // content node that is not an array makes AsArray throw.
        var parts = json?["content"]?.AsArray()
            .Where(c => (string?)c?["type"] == "text")
            .Select(c => (string?)c?["text"]) ?? Enumerable.Empty<string?>();
        // Parts are joined with no separator, and nulls count as empty, so an empty result is
        // possible.
        return string.Concat(parts).Trim();
    }
}

/// <summary>
/// OpenAI ve OpenAI uyumlu sunucular (Ollama, LM Studio, OpenRouter…) — POST {BaseUrl}/v1/chat/completions.
/// BaseUrl boşsa OpenAI'nin adresi kullanılır; "/v1" ile bitiyorsa tekrar eklenmez.
/// </summary>
public class OpenAiCompatibleProvider : RemoteAiProvider
{
    public const string DefaultBaseUrl = "https://api.openai.com";
    public const string DefaultModel = "gpt-4o-mini";
    private readonly string _baseUrl;
    private readonly AiProviderType _type;

    /// <summary>
    /// The parameter order differs from ClaudeAiProvider: base URL comes first and the provider
    /// type is passed in.
    /// </summary>
    public OpenAiCompatibleProvider(string? baseUrl, string? apiKey, string? model, AiProviderType providerType, double temperature)
        : base(apiKey, model, temperature)
    {
        _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim();
        // The same class serves OpenAI and other compatible servers; the stored type decides the
        // key check and what Type reports.
        _type = providerType;
    }

    public override AiProviderType Type => _type;

    /// <summary>
    /// A base already ending in "/chat/completions" is used as is. One ending in "/v1" gains
    /// "/chat/completions", and any other gains "/v1/chat/completions", as the Ollama preset does.
    /// </summary>
    private string Endpoint()
    {
        var b = _baseUrl.TrimEnd('/');
        if (b.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase)) return b;
        return b.EndsWith("/v1", StringComparison.OrdinalIgnoreCase) ? b + "/chat/completions" : b + "/v1/chat/completions";
    }

    protected override string Complete(string system, string userText)
    {
        // Only the OpenAI type requires a key; other types may call keyless local servers.
        if (_type == AiProviderType.OpenAI && string.IsNullOrWhiteSpace(ApiKey))
            throw new InvalidOperationException("OpenAI API anahtarı tanımlı değil (AI Ayarları).");
        // Temperature goes through unclamped here, unlike in the Claude payload.
        var payload = new JsonObject
        {
            ["model"] = string.IsNullOrWhiteSpace(Model) ? DefaultModel : Model,
            ["temperature"] = Temperature,
            ["messages"] = new JsonArray
            {
                new JsonObject { ["role"] = "system", ["content"] = system },
                new JsonObject { ["role"] = "user", ["content"] = userText }
            }
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, Endpoint())
        {
            Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json")
        };
        // Yerel sunucular çoğunlukla anahtarsız çalışır; anahtar varsa gönderilir.
        if (!string.IsNullOrWhiteSpace(ApiKey))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ApiKey);
        // The first choice's message content is taken. A missing choices, message or content gives
        // an empty string.
        var json = JsonNode.Parse(Send(req));
        return ((string?)json?["choices"]?[0]?["message"]?["content"] ?? "").Trim();
    }
}
