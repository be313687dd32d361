/*
 * Answers the user's free-text AI questions and stores the settings that decide how they are
 * answered. Each `Ask` call reads the single settings row from the company database, builds a
 * provider from it, and passes the text and this instance's tool registry to that provider.
 * `AiSettingsService` reads and writes that one row with Id 1. When the row is missing, `Get`
 * returns a default `AiSettings`, and `Save` inserts the row on first use and updates it after
 * that.
 */
using System.Text.Json.Nodes;
using SellaNor.Data;
using SellaNor.Models;
using Microsoft.Data.SqlClient;

namespace SellaNor.Services.Ai;

/// <summary>
/// Yapay zeka asistanı — kayıtlı ayarlara göre sağlayıcıyı kurar ve kullanıcının serbest metnini
/// araç kaydıyla birlikte sağlayıcıya sorar.
/// </summary>
public class AiHubService
{
    /// <summary>
    /// Created once for each service instance and shared by every `Ask` call on it.
    /// </summary>
    private readonly AiToolRegistry _tools = new();

    /// <summary>Seçili sağlayıcıyı oluşturur — Local/Claude/OpenAI/Custom.</summary>
    public static IAiProvider Build(AiSettings s) => s.Provider switch
    {
        AiProviderType.Claude => new ClaudeAiProvider(s.ApiKey, s.Model, s.Temperature, s.BaseUrl),
        AiProviderType.OpenAI => new OpenAiCompatibleProvider(null, s.ApiKey, s.Model, AiProviderType.OpenAI, s.Temperature),
        AiProviderType.Custom => new OpenAiCompatibleProvider(s.BaseUrl, s.ApiKey, s.Model, AiProviderType.Custom, s.Temperature),
        _ => new LocalAiProvider()
    };

    public AiAnswer Ask(string userText)
    {
        // Settings are read again on every question, so a change saved from the panel applies to
        // the next question without a new service.
        var settings = new AiSettingsService().Get();
        return Build(settings).Ask(userText, _tools);
    }
}

/// <summary>AI sekmesi ayarları — dbo.AiSettings'ten (Id=1); yöneticinin panelden girdiği sağlayıcı/API/model/ses.</summary>
public class AiSettingsService
{
    public AiSettings Get()
    {
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Provider, ApiKey, Model, BaseUrl, Temperature, VoiceOutput, VoiceInput FROM dbo.AiSettings WHERE Id=1;";
        using var r = cmd.ExecuteReader();
        // With no row yet, callers get the default values of `AiSettings`.
        if (!r.Read()) return new AiSettings();
        return new AiSettings
        {
            Provider = (AiProviderType)r.GetInt32(0),
            ApiKey = r.IsDBNull(1) ? null : r.GetString(1),
            Model = r.IsDBNull(2) ? null : r.GetString(2),
            BaseUrl = r.IsDBNull(3) ? null : r.GetString(3),
            Temperature = (double)r.GetDecimal(4),
            VoiceOutput = r.GetBoolean(5),
            VoiceInput = r.GetBoolean(6)
        };
    }

    public void Save(AiSettings s, int? userId)
    {
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // The row is upserted on the fixed key 1, and `@by` fills `UpdatedBy` or `CreatedBy`
        // depending on the branch taken.
        cmd.CommandText = """
            IF EXISTS (SELECT 1 FROM dbo.AiSettings WHERE Id=1)
                UPDATE dbo.AiSettings SET Provider=@p, ApiKey=@k, Model=@m, BaseUrl=@u, Temperature=@t, VoiceOutput=@vo, VoiceInput=@vi, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=1;
            ELSE
                INSERT INTO dbo.AiSettings (Id, Provider, ApiKey, Model, BaseUrl, Temperature, VoiceOutput, VoiceInput, CreatedBy)
                VALUES (1,@p,@k,@m,@u,@t,@vo,@vi,@by);
            """;
        cmd.Parameters.AddWithValue("@p", (int)s.Provider);
        // Null strings are sent as `DBNull`, so clearing a field in the panel empties the column.
        cmd.Parameters.AddWithValue("@k", (object?)s.ApiKey ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@m", (object?)s.Model ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@u", (object?)s.BaseUrl ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@t", (decimal)s.Temperature);
        cmd.Parameters.AddWithValue("@vo", s.VoiceOutput);
        cmd.Parameters.AddWithValue("@vi", s.VoiceInput);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }
}
