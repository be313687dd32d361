/*
 * Builds one restaurant fixture through the services the definition windows use and keeps the
 * saved entities as properties for the sales tests. Create makes a new company through
 * TestDb.NewCompany, then reads the branch and user from Session and the default currency from
 * CurrencyService. It then saves the zone and tables, reyons and routes, a tax group, a warehouse,
 * products, payment instruments and customers, in an order where each step uses ids saved earlier.
 * OpenTable, Add and Pay are short helpers: the first opens a PA bill on one table, the second
 * adds one unit of a product, and the third builds a payment line in the default currency.
 */
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Tests.Sales;

/// <summary>
/// A restaurant made through the services as the restaurant wizard and the definition windows
/// make it: a zone with four tables, a kitchen and a bar reyon routed by category, a 10 % VAT
/// group, three products (one with options, one with a barcode), a cash register, a card POS, a
/// meal voucher account, a real customer and a courier; then the same lists the sales windows load.
/// </summary>
public sealed class SalesSetup
{
    /// <summary>
    /// The barcode saved on the Kola product.
    /// </summary>
    public const string ColaBarcode = "8690000000011";

    public int BranchId { get; private set; }
    public int UserId { get; private set; }
    public int CurrencyId { get; private set; }
    /// <summary>
    /// Only Create fills these; an instance made with new holds empty, unsaved objects.
    /// </summary>
    public Zone Zone { get; private set; } = new();
    public List<Table> Tables { get; private set; } = new();
    public Reyon Kitchen { get; private set; } = new();
    public Reyon Bar { get; private set; } = new();
    /// <summary>The branch's consume warehouse of every product: sales post stock here.</summary>
    public Warehouse Warehouse { get; private set; } = new();
    public ProductCategory Food { get; private set; } = new();
    public ProductCategory Drinks { get; private set; } = new();
    /// <summary>Köfte 150 (options: Pişme +0, Ekstra peynir +20), Kola 45 (barcode), Ayran 25.</summary>
    public PosProduct Kofte { get; private set; } = new();
    public PosProduct Kola { get; private set; } = new();
    public PosProduct Ayran { get; private set; } = new();
    public CashRegister Cash { get; private set; } = new();
    public CreditCardPos Pos { get; private set; } = new();
    public MealVoucherAccount Voucher { get; private set; } = new();
    public Customer Pa { get; private set; } = new();
    public Customer Customer { get; private set; } = new();
    public Courier Courier { get; private set; } = new();

    public static SalesSetup Create(string prefix)
    {
        // The Session values read next are taken after this call, so they belong to the company it
        // makes.
        TestDb.NewCompany(prefix);
        var s = new SalesSetup
        {
            BranchId = Session.CurrentBranch!.Id,
            UserId = Session.CurrentUserId!.Value,
            CurrencyId = new CurrencyService().GetDefaultId()!.Value,
        };
        // Every save below records this user.
        var by = s.UserId;

        s.Zone = new ZoneService().Save(new Zone { Code = "SALON", Name = "Salon", BranchId = s.BranchId, IsActive = true }, by);
        var ts = new TableService();
        // Table numbers continue the branch's sequence, so the four tables get n = start…start+3,
        // are coded MASA{n}, and sit 110 apart from X = 30 + n × 110.
        var start = ts.NextTableNumberForBranch(s.BranchId);
        ts.SaveLayout(s.Zone.Id, s.BranchId, Enumerable.Range(start, 4).Select(n => new Table
        {
            ZoneId = s.Zone.Id, BranchId = s.BranchId, Code = $"MASA{n}", Name = $"Masa {n}", Seats = 4,
            Shape = TableShape.Yuvarlak, X = 30 + n * 110, Y = 30, Width = 70, Height = 70, IsActive = true
        }), Array.Empty<int>(), by);
        // Table(i) and OpenTable(i) index this list in the order GetByZone returns it.
        s.Tables = ts.GetByZone(s.Zone.Id);

        s.Kitchen = new ReyonService().Save(new Reyon { Code = "MUTFAK", Name = "Mutfak", ZoneId = s.Zone.Id, IsActive = true, StationType = StationType.Mutfak }, by);
        s.Bar = new ReyonService().Save(new Reyon { Code = "BAR", Name = "Bar", ZoneId = s.Zone.Id, IsActive = true, StationType = StationType.Bar, PrinterName = "BarYazici" }, by);

        s.Food = new ProductCategoryService().Save(new ProductCategory { Code = "YEMEK", Name = "Yemek", IsActive = true }, by);
        s.Drinks = new ProductCategoryService().Save(new ProductCategory { Code = "ICECEK", Name = "İçecek", IsActive = true }, by);
        // As the reyon route matrix saves: one rule per category, and the zone's default reyon.
        var routes = new ReyonRouteService();
        // Drinks route to the bar; the rule with neither category nor product is the zone's
        // default, so food goes to the kitchen.
        routes.Save(new ReyonRoute { SourceZoneId = s.Zone.Id, CategoryId = s.Drinks.Id, ProductId = null, ReyonId = s.Bar.Id }, by);
        routes.Save(new ReyonRoute { SourceZoneId = s.Zone.Id, CategoryId = null, ProductId = null, ReyonId = s.Kitchen.Id }, by);

        var tax = new TaxGroupService().Save(new TaxGroup { Code = "KDV10", Name = "KDV %10", IsActive = true },
            new[] { new TaxGroupRate { VatType = VatType.Satis, Rate = 10, StartDate = DateTime.Today.AddYears(-1) } }, by);
        s.Warehouse = new WarehouseService().Save(new Warehouse { Code = "DEPO1", Name = "Ana Depo", BranchId = s.BranchId, IsActive = true }, by);
        var consume = new[] { new ProductBranchConsume { BranchId = s.BranchId, ConsumeWarehouseId = s.Warehouse.Id } };
        var units = new MainUnitService().GetAll(false);
        // Takes the first unit whose name contains "det", or else the first unit of all.
        var unitId = units.FirstOrDefault(u => u.Name.Contains("det"))?.Id ?? units.First().Id;
        // Saves one product with a single main unit, a tax-included sales price in the default
        // currency, this branch's consume warehouse, and an optional barcode and options.
        void Product(string code, string name, int catId, decimal price, string? barcode = null, ProductOption[]? options = null)
        {
            new ProductService().Save(
                new Product { Code = code, Name = name, MainUnitId = unitId, SalesTaxGroupId = tax.Id, TrackingType = TrackingType.Yok, IsActive = true },
                new[] { catId }, Array.Empty<ProductImage>(), Array.Empty<ProductDescription>(),
                new[] { new ProductUnit { UnitId = unitId, IsMainUnit = true, ConversionFactor1 = 1m, ConversionFactor2 = 1m } },
                barcode == null ? Array.Empty<ProductBarcode>() : new[] { new ProductBarcode { UnitId = unitId, Barcode = barcode } },
                new[] { new ProductPrice { UnitId = unitId, PriceType = PriceType.Satis, Price = price, CurrencyId = s.CurrencyId, IsTaxIncluded = true, IsActive = true } },
                Array.Empty<ProductRecipe>(), consume, by, options);
        }
        Product("KOFTE", "Köfte", s.Food.Id, 150m, options: new[]
        {
            new ProductOption { GroupName = "Pişme", Name = "Az pişmiş", PriceDelta = 0, IsDefault = true, SortOrder = 1 },
            new ProductOption { GroupName = "Ekstra", Name = "Ekstra peynir", PriceDelta = 20, SortOrder = 2 },
        });
        Product("KOLA", "Kola", s.Drinks.Id, 45m, barcode: ColaBarcode);
        Product("AYRAN", "Ayran", s.Drinks.Id, 25m);
        // The sales windows take products from the POS catalogue, prices resolved for the branch.
        var catalog = new PosCatalogService().GetProducts(s.BranchId);
        s.Kofte = catalog.Single(p => p.Code == "KOFTE");
        s.Kola = catalog.Single(p => p.Code == "KOLA");
        s.Ayran = catalog.Single(p => p.Code == "AYRAN");

        s.Cash = new CashRegisterService().Save(new CashRegister { Code = "KASA1", Name = "Nakit Kasa", BranchId = s.BranchId, CurrencyId = s.CurrencyId, Scope = FinanceScope.Sube, IsActive = true }, by);
        var bank = new BankService().Save(new Bank { Code = "ZIRAAT", Name = "Ziraat Bankası", IsActive = true }, by);
        s.Pos = new PosService().Save(new CreditCardPos { Code = "POS1", Name = "Ziraat POS", BranchId = s.BranchId, BankId = bank.Id, CurrencyId = s.CurrencyId, Scope = FinanceScope.Sube, IsActive = true }, by);
        var mv = new MealVoucherService().Save(new MealVoucher { Code = "SODEXO", Name = "Sodexo", IsActive = true }, by);
        s.Voucher = new MealVoucherAccountService().Save(new MealVoucherAccount { Code = "SDX1", Name = "Sodexo Hesabı", BranchId = s.BranchId, MealVoucherId = mv.Id, CurrencyId = s.CurrencyId, Scope = FinanceScope.Sube, IsActive = true }, by);

        // The PA customer already exists in the new company, and OpenTable puts every bill on it.
        s.Pa = new CustomerService().GetAll().Single(c => c.Code == "PA");
        // A real customer of type Musteri, which, unlike PA, earns loyalty points in the tests.
        s.Customer = new CustomerService().Save(new Customer { Code = "C001", Name = "Ayşe Yılmaz", CustomerType = CustomerType.Musteri, Phone = "05551112233", IsActive = true },
            Array.Empty<CustomerAddress>(), by);
        s.Courier = new CourierService().Save(new Courier { Code = "KRY1", Name = "Mehmet Kurye", Phone = "05550000000", IsActive = true }, by);
        return s;
    }

    /// <summary>
    /// i is a 0-based index into Tables, so only 0 to 3 exist.
    /// </summary>
    public Table Table(int i) => Tables[i];

    /// <summary>A bill on an empty table, as MasaBoardWindow.Table_Click opens it.</summary>
    public Order OpenTable(int i) =>
        new OrderService().CreateOrder(BranchId, Zone.Id, Pa.Id, new[] { Tables[i].Id }, UserId);

    /// <summary>A product tap in AdisyonWindow.Product_Click without options.</summary>
    public OrderLine Add(Order o, PosProduct p, int seat = 0) =>
        new OrderService().AddLine(o.Id, Zone.Id, p.Id, 1m, p.Price, p.TaxRate, null, seatNo: seat, userId: UserId);

    /// <summary>
    /// InstrumentId is the till, POS, voucher account or gift card id that the kind needs, or null
    /// for open account and points; the currency is always the setup's default.
    /// </summary>
    public PaymentLine Pay(PaymentKind kind, int? instrumentId, decimal amount) =>
        new() { Kind = kind, InstrumentId = instrumentId, CurrencyId = CurrencyId, Amount = amount };
}
