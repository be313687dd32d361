/*
 * Ten login outcomes, numbered 0 to 9; Success is the default zero.
 */
namespace SellaNor.Services;

public enum LoginStatus
{
    Success,
    InvalidCredentials,
    UserInactive,
    CompanyRequired,
    CompanyNotFound,
    CompanyNeedsSetup,
    BranchRequired,
    BranchNotFound,
    AccessDenied,
    Error
}
