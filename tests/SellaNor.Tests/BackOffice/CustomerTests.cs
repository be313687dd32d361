/*
 * Exercises customer groups, customer cards with addresses, and manual customer-account entries,
 * each test in its own company. The first test fixes the card rules: normalised unique codes,
 * joined group and price-list names, an empty phone stored as null, and a single default address.
 * The second adds entries at chosen dates and checks the statement report. The statement carries
 * earlier entries into an opening balance and builds a running balance, which is then compared
 * with the range-limited balance list and the account service's totals.
 */
using SellaNor.Models;
using SellaNor.Services;
using static SellaNor.Tests.BackOffice.BackOfficeSetup;

namespace SellaNor.Tests.BackOffice;

/// <summary>Customer cards, groups and the customer account as CustomerEditWindow and the accounting pages drive them.</summary>
public class CustomerTests
{
    [Fact]
    public void Customer_saves_with_group_addresses_and_price_list()
    {
        TestDb.NewCompany("CARI");
        var groups = new CustomerGroupService();
        // Create returns the group id, and Update changes the name and active flag by that id.
        var g = groups.Create("kurumsal", "Kurumsal", UserId);
        groups.Update(g, "Kurumsal Müşteriler", true, UserId);
        Assert.Equal("Kurumsal Müşteriler", groups.GetAll().Single(x => x.Id == g).Name);
        // Group codes are compared after upper-casing, so KURUMSAL clashes with kurumsal.
        Assert.Throws<InvalidOperationException>(() => groups.Create("KURUMSAL", "x", UserId));
        var pl = new PriceListService().Create("VIP", "VIP", UserId);
        var loc = new LocationService();
        // The location data must hold a TR country with at least one city, or First throws.
        var tr = loc.GetCountries().First(c => c.Code == "TR");
        var city = loc.GetCities(tr.Id).First();

        var svc = new CustomerService();
        // Phone is an empty string and is expected back as null, and Save rewrites the code to
        // ABC1 on the passed object.
        var c = new Customer
        {
            Code = " abc-1 ", Name = "ABC Ltd", CustomerGroupId = g, PriceListId = pl, Phone = "", TaxNumber = "123",
            CustomerType = CustomerType.Musteri, EInvoiceType = EInvoiceType.Yok, IsActive = true, CountryId = tr.Id, CityId = city.Id
        };
        // Two addresses are marked default, yet exactly one default remains after save. They are
        // read back as Depo, Merkez, Şube, not in insertion order.
        var addresses = new List<CustomerAddress>
        {
            new() { Title = "Merkez", Address = "Cad. 1", CityId = city.Id },
            new() { Title = "Depo", Address = "Cad. 2", IsDefault = true },
            new() { Title = "Şube", Address = "Cad. 3", IsDefault = true }
        };
        svc.Save(c, addresses, UserId);
        Assert.Equal("ABC1", c.Code);

        var got = svc.GetById(c.Id)!;
        Assert.Equal(("Kurumsal Müşteriler", "VIP", "123", null), (got.CustomerGroupName, got.PriceListName, got.TaxNumber, got.Phone));
        var addr = svc.GetAddresses(c.Id);
        Assert.Equal(new[] { "Depo", "Merkez", "Şube" }, addr.Select(a => a.Title));
        Assert.Equal(1, addr.Count(a => a.IsDefault));

        // Editing drops an address; another card with the same code is refused.
        addr.RemoveAt(1);
        svc.Save(got, addr, UserId);
        Assert.Equal(2, svc.GetAddresses(c.Id).Count);
        // The new code abc1 is normalised to ABC1 before the duplicate check.
        Assert.Throws<InvalidOperationException>(() => svc.Save(new Customer { Code = "abc1", Name = "x" }, [], UserId));
        // GetAll includes a card with code PA that this test never created, so it is expected in
        // every new company.
        Assert.Contains(svc.GetAll(), x => x.Code == "PA");
    }

    [Fact]
    public void Customer_account_takes_manual_entries_and_shows_statement_and_balances()
    {
        TestDb.NewCompany("EKS");
        var cust = Customer("M1");
        var other = Customer("M2");
        var svc = new CariHareketService();
        // Builds unsaved entries for the session branch in the default currency, each described by
        // its doc type name.
        CariHareket Entry(int customerId, DateTime when, CariDocType type, decimal debt, decimal credit) => new()
        {
            BranchId = Branch, CustomerId = customerId, TxnDate = when, DocType = type, Debt = debt, Credit = credit,
            CurrencyId = DefaultCurrency, Description = type.ToString()
        };

        // CariHareketEditWindow: an opening balance two months ago, then a sale and a collection this month.
        svc.AddManual(Entry(cust.Id, DateTime.Today.AddMonths(-2), CariDocType.Acilis, 1000m, 0m), UserId);
        svc.AddManual(Entry(cust.Id, DateTime.Today.AddDays(-3), CariDocType.SatisFaturasi, 500m, 0m), UserId);
        // Today plus the current time of day must still fall inside a range whose To is
        // DateTime.Today, so the reports are expected to include the whole last day.
        svc.AddManual(Entry(cust.Id, DateTime.Today.Add(DateTime.Now.TimeOfDay), CariDocType.Tahsilat, 0m, 300m), UserId);
        svc.AddManual(Entry(other.Id, DateTime.Today, CariDocType.Manuel, 0m, 50m), UserId);
        // An entry with zero on both sides, or with a negative amount, throws ArgumentException
        // and is not stored, as the count of 4 shows.
        Assert.Throws<ArgumentException>(() => svc.AddManual(Entry(cust.Id, DateTime.Today, CariDocType.Manuel, 0m, 0m), UserId));
        Assert.Throws<ArgumentException>(() => svc.AddManual(Entry(cust.Id, DateTime.Today, CariDocType.Manuel, -5m, 0m), UserId));
        Assert.Equal(4, svc.GetRecent(200).Count);

        // Cari Hesap Ekstresi over the default last month: opening carried over, running balance, footer.
        var st = ReportBuilders.CariEkstre(new ReportFilter { CustomerId = cust.Id, From = DateTime.Today.AddMonths(-1), To = DateTime.Today });
        Assert.Equal(3, st.Rows.Count);
        Assert.Equal(1000m, (decimal)st.Rows[0][7]!);
        Assert.Equal(1500m, (decimal)st.Rows[1][7]!);
        Assert.Equal(1200m, (decimal)st.Rows[2][7]!);
        Assert.Equal((500m, 300m, 1200m), ((decimal)st.Footer![5]!, (decimal)st.Footer[6]!, (decimal)st.Footer[7]!));
        // A statement without a customer throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => ReportBuilders.CariEkstre(new ReportFilter()));

        // Cari Bakiye Listesi with the window's default range (last 30 days up to today) and with no range.
        var recent = ReportBuilders.CariBakiye(new ReportFilter { From = DateTime.Today.AddDays(-30), To = DateTime.Today });
        Assert.Equal(200m, (decimal)recent.Rows.Single(r => (string)r[0]! == "M1")[6]!);
        Assert.Equal(-50m, (decimal)recent.Rows.Single(r => (string)r[0]! == "M2")[6]!);
        Assert.Equal(1200m, svc.GetBalances().Single(b => b.CustomerId == cust.Id).Balance);
    }
}
