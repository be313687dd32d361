/*
 * Creates back-office records for tests by calling the real services the way the desktop edit
 * windows do. Each helper builds a fresh service, fills only the fields that service needs and
 * returns the saved entity, so callers can use its Id. Branch, user and default currency are read
 * from Session and the currency service on every call, so a test must set up its company before
 * using any helper.
 */
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Tests.BackOffice;

/// <summary>
/// Back-office records made through the services as the desktop's edit windows make them, for a
/// company of the test's own (TestDb.NewCompany).
/// </summary>
public static class BackOfficeSetup
{
    /// <summary>
    /// Session must already hold a branch; the null-forgiving operator only silences the warning,
    /// so a missing branch throws on .Id.
    /// </summary>
    public static int Branch => Session.CurrentBranch!.Id;
    public static int? UserId => Session.CurrentUserId;
    /// <summary>
    /// .Value throws InvalidOperationException when no default currency is found, and every access
    /// queries the service again.
    /// </summary>
    public static int DefaultCurrency => new CurrencyService().GetDefaultId()!.Value;
    /// <summary>
    /// First throws when no unit has the code; ADET is also the main unit the Product helper uses.
    /// </summary>
    public static int Unit(string code = "ADET") => new MainUnitService().GetAll().First(u => u.Code == code).Id;

    /// <summary>
    /// Saves with an empty address list, and the name is derived from the code: M1 gives "Cari M1".
    /// </summary>
    public static Customer Customer(string code, CustomerType type = CustomerType.Musteri) =>
        new CustomerService().Save(new Customer { Code = code, Name = "Cari " + code, CustomerType = type, IsActive = true },
            new List<CustomerAddress>(), UserId);

    /// <summary>
    /// A null branchId falls back to the session branch; pass another branch's id, as the transfer
    /// test does, to place the warehouse there.
    /// </summary>
    public static Warehouse Warehouse(string code, int? branchId = null) =>
        new WarehouseService().Save(new Warehouse { Code = code, Name = "Depo " + code, BranchId = branchId ?? Branch, IsActive = true }, UserId);

    /// <summary>
    /// The single sales rate starts a year back with no end date, so it is in force today.
    /// </summary>
    public static TaxGroup TaxGroup(string code, decimal rate) =>
        new TaxGroupService().Save(new TaxGroup { Code = code, Name = "KDV " + rate, IsActive = true },
            new List<TaxGroupRate> { new() { VatType = VatType.Satis, Rate = rate, StartDate = DateTime.Today.AddYears(-1) } }, UserId);

    /// <summary>A plain product with its main unit, as ProductEditWindow saves one with only the header filled.</summary>
    public static Product Product(string code, int? salesTaxGroupId = null)
    {
        // The unit id is used both as MainUnitId and as the only ProductUnit flagged main, with
        // factors 1 and 1. The empty collections take the places of categories, images,
        // descriptions, barcodes, prices, recipe, consume settings and options.
        var unit = Unit();
        return new ProductService().Save(
            new Product { Code = code, Name = "Ürün " + code, MainUnitId = unit, SalesTaxGroupId = salesTaxGroupId, IsActive = true },
            [], [], [], [new ProductUnit { UnitId = unit, IsMainUnit = true, ConversionFactor1 = 1, ConversionFactor2 = 1 }],
            [], [], [], [], UserId, []);
    }

    /// <summary>
    /// Uses the session branch and the default currency.
    /// </summary>
    public static CashRegister CashRegister(string code) =>
        new CashRegisterService().Save(new CashRegister { Code = code, Name = "Kasa " + code, BranchId = Branch, CurrencyId = DefaultCurrency, IsActive = true }, UserId);

    public static Bank Bank(string code) => new BankService().Save(new Bank { Code = code, Name = "Banka " + code, IsActive = true }, UserId);

    public static BankAccount BankAccount(string code, int bankId) =>
        new BankAccountService().Save(new BankAccount { Code = code, Name = "Hesap " + code, BankId = bankId, CurrencyId = DefaultCurrency, IsActive = true }, UserId);

    /// <summary>PosEditWindow: the currency is picked from the active ones DefinitionService lists.</summary>
    public static CreditCardPos Pos(string code, int bankId) =>
        new PosService().Save(new CreditCardPos
        {
            Code = code, Name = "POS " + code, BranchId = Branch, BankId = bankId, IsActive = true,
            CurrencyId = new DefinitionService().GetActive<Currency>().Single(c => c.Id == DefaultCurrency).Id
        }, UserId);

    /// <summary>BranchEditWindow: a second branch SUBE2; the licence allows one active branch, so the first is closed first.</summary>
    public static CompanyBranch SecondBranch()
    {
        var branches = new BranchService();
        // The session branch must exist in the database, since GetById is null-forgiven.
        var main = branches.GetById(Branch)!;
        // Session.CurrentBranch is not changed here, so Branch still returns the now inactive
        // first branch and later helpers keep writing to it.
        main.IsActive = false;
        branches.Update(main, UserId);
        // The company comes from the session, and the returned branch's Id is what tests pass as a
        // transfer or warehouse target.
        return branches.Create(new CompanyBranch { CompanyId = Session.CurrentCompany!.Id, Code = "SUBE2", Name = "İkinci Şube", IsActive = true }, UserId);
    }

    public static Zone Zone(string code) =>
        new ZoneService().Save(new Zone { Code = code, Name = "Salon " + code, BranchId = Branch, IsActive = true }, UserId);
}
