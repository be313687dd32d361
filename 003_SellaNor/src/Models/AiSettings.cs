namespace SellaNor.Models;

/// <summary>AI sağlayıcı ayarları (dbo.AiSettings, Id=1).</summary>
public class AiSettings
{
    public AiProviderType Provider { get; set; } = AiProviderType.Local;
    public string? ApiKey { get; set; }
    public string? Model { get; set; }
    /// <summary>Sağlayıcının adresi; boşsa sağlayıcının varsayılanı.</summary>
    public string? BaseUrl { get; set; }
    public double Temperature { get; set; } = 0.3;
    public bool VoiceOutput { get; set; }
    public bool VoiceInput { get; set; }
}
