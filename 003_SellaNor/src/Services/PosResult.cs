namespace SellaNor.Services;

/// <summary>Result of a POS terminal payment request.</summary>
public record PosResult(
    bool   Approved,
    string? RefNo   = null,
    string? Message = null);
