/*
 * Lists the AI provider kinds, each with a fixed numeric value from 0 to 3.
 */
namespace SellaNor.Models;

public enum AiProviderType
{
    Local = 0,
    Claude = 1,
    OpenAI = 2,
    Custom = 3
}
