/*
 * Positional records for settlement, campaign, gift card, loyalty and login payloads; their
 * properties are init-only and compared by value.
 */
namespace SellaNor.Api;

public record SettleRequest(
    List<int> TopLineIds,
    List<PaymentLineDto> Payments,
    int? OverrideCustomerId
);
public record CampaignDto(int Id, string Name, bool Applied, bool Eligible);
/// <summary>
/// SaleKind defaults to 0 and SaleInstrumentId to null when a caller leaves them out.
/// </summary>
public record GiftCardIssueRequest(
    decimal Amount, int? CurrencyId, int? CustomerId, DateTime? ExpiresUtc,
    string? Code, string? Note, int SaleKind = 0, int? SaleInstrumentId = null);
public record LoyaltySettingsDto(bool IsActive, decimal EarnRate, decimal RedeemRate);
public record LoginResponse(
    string Token, DateTime ExpiresUtc, int UserId, string FullName,
    string CompanyCode, string CompanyName, int? BranchId, string BranchName,
    IReadOnlyList<string> Roles, string LandingScreen,
    string LicensePackage, long FeatureBits);
