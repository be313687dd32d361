/*
 * Names the main window's management pages. The members have no explicit numbers, so their values
 * follow declaration order from 0, and reordering changes them.
 */
namespace SellaNor;

/// <summary>Ana penceredeki yönetim sayfaları (ShowPage).</summary>
public enum Page
{
    Dashboard,
    Companies,
    Branches,
    Users,
    Roles,
    TaxGroups,
    Categories,
    Products,
    Warehouses,
    Customers,
    CustomerGroups,
    PriceLists,
    SalesStop,
    CodeSeries,
    Zones,
    Reyons,
    Banks,
    BankAccounts,
    Pos,
    CashRegisters,
    Kiosks,
    MealVouchers,
    MealVoucherAccounts,
    ResTags,
    Couriers,
    Projects,
    Personnel,
    ExpenseTypes,
    CariHareket
}
