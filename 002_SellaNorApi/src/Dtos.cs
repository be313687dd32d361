/*
 * Request and response records of the API, grouped as login, menu and payment tools, order
 * operations and shift operations. They carry data only, with no checks.
 */
namespace SellaNor.Api;

// Giriş ekranı
public record LoginRequest(string CompanyCode, int? BranchId, string Username, string Password);
public record CompanyDto(int Id, string Code, string Name);
public record BranchDto(int Id, string Name);
public record LoginUserDto(int Id, string Username, string FullName, string RoleName);

// Menü / müşteri / tahsilat araçları
public record CategoryDto(int Id, string Name, bool HasImage);
/// <summary>
/// A product carries a list of category ids, so it can appear under more than one category.
/// </summary>
public record MenuProductDto(
    int Id, string Code, string Name, string? Description, decimal Price, decimal TaxRate,
    bool IsSalesStopped, bool IsMenu, bool HasImage, List<int> CategoryIds);
public record CustomerDto(int Id, string Code, string Name);
public record InstrumentDto(int Id, string Name, string ScopeText);

/// <summary>
/// Kind is the PaymentKind number; a CurrencyId of 0 or less means the default currency.
/// </summary>
public record PaymentLineDto(int Kind, decimal Amount, int? InstrumentId, int CurrencyId);
public record PayRequest(List<PaymentLineDto> Payments, int? OverrideCustomerId);

// Adisyon
public record OpenOrderRequest(int TableId, int ZoneId);
public record AddLineRequest(int ProductId, decimal Qty, string? Note, int SeatNo);
public record ChangeQtyRequest(decimal Qty);
public record TreatRequest(bool IsTreat);
public record DiscountRequest(decimal Amount);
public record NoteRequest(string? Note);
public record MoveRequest(int TargetTableId);
public record SplitRequest(List<int>? LineIds, int TargetTableId);
public record MergeRequest(int TargetOrderId);
public record TransferLinesRequest(List<int>? LineIds, int TargetOrderId);
public record CoverRequest(int Count);
/// <summary>
/// Both flags are nullable, so a request can carry one flag and leave the other null.
/// </summary>
public record OrderFlagsRequest(bool? Vip, bool? Priority);

// Vardiya
public record OpenShiftRequest(decimal OpeningFloat);
public record CloseShiftRequest(decimal CountedCash, string? Note);
