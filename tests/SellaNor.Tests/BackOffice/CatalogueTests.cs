/*
 * Drives the catalogue services end to end: categories, tax groups, a full product save and
 * re-save, general and scoped prices with branch transfer, per-branch sales stop, and CSV import.
 * Each test first calls TestDb.NewCompany so the static BackOfficeSetup helpers write into a
 * company of its own. It then checks both the values the services write back onto the passed
 * objects and what the read methods return. The assertions fix rules a maintainer must keep: codes
 * are upper-cased with spaces and dashes removed, duplicate codes throw InvalidOperationException,
 * blank child rows are dropped, and re-saving replaces child lists instead of adding to them.
 */
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;
using static SellaNor.Tests.BackOffice.BackOfficeSetup;

namespace SellaNor.Tests.BackOffice;

/// <summary>Products, categories, tax groups, prices, sales stop and CSV import as the product windows drive them.</summary>
public class CatalogueTests
{
    [Fact]
    public void Product_saves_with_its_units_barcodes_prices_recipe_options_descriptions_and_images()
    {
        TestDb.NewCompany("URUN");
        var cats = new ProductCategoryService();
        // The code contains a space that Save strips before upper-casing, and the image bytes are
        // stored with the category and read back through GetImage.
        var burger = cats.Save(new ProductCategory { Code = "ana yemek", Name = "Ana Yemek", IsActive = true, Image = [1, 2, 3] }, UserId);
        var menu = cats.Save(new ProductCategory { Code = "MENU", Name = "Menüler", IsActive = true }, UserId);
        Assert.Equal("ANAYEMEK", burger.Code);
        Assert.Equal(new byte[] { 1, 2, 3 }, cats.GetImage(burger.Id));
        // The duplicate check runs on the normalised code, so repeating MENU throws instead of
        // creating a second category.
        Assert.Throws<InvalidOperationException>(() => cats.Save(new ProductCategory { Code = "MENU", Name = "x" }, UserId));

        // TaxGroupEditWindow: a group with two periods.
        var taxes = new TaxGroupService();
        // Two sales-rate periods, the first closed and the second open-ended. GetRates returns
        // both, and they are ordered by start date here before comparing.
        var tg = taxes.Save(new TaxGroup { Code = "KDV10", Name = "KDV %10", IsActive = true }, new List<TaxGroupRate>
        {
            new() { VatType = VatType.Satis, Rate = 8m, StartDate = new DateTime(2020, 1, 1), EndDate = new DateTime(2022, 12, 31) },
            new() { VatType = VatType.Satis, Rate = 10m, StartDate = new DateTime(2023, 1, 1) }
        }, UserId);
        Assert.Equal(new[] { 8m, 10m }, taxes.GetRates(tg.Id).OrderBy(r => r.StartDate).Select(r => r.Rate));

        var adet = Unit("ADET");
        // Any unit other than ADET serves as the second unit, so the test does not depend on a
        // particular unit code.
        var koli = new MainUnitService().GetAll().First(u => u.Id != adet).Id;
        var bread = Product("EKMEK");
        var wh = Warehouse("MUTFAK");
        // Create returns the new list's id, which goes into PriceListId on the third price.
        var priceList = new PriceListService().Create("toptan", "Toptan", UserId);

        // ProductEditWindow: every tab filled, then Save with the window's argument order.
        var p = new Product
        {
            Code = " hmb-01 ", Name = " Hamburger ", Description = "Klasik", MainUnitId = adet, SalesTaxGroupId = tg.Id,
            PurchaseTaxGroupId = tg.Id, ReturnTaxGroupId = tg.Id, TrackingType = TrackingType.Yok, IsActive = true, IsSpicy = true
        };
        // Only the first unit is flagged main, and GetUnits is expected to return it first.
        var units = new List<ProductUnit>
        {
            new() { UnitId = adet, IsMainUnit = true, ConversionFactor1 = 1, ConversionFactor2 = 1 },
            new() { UnitId = koli, ConversionFactor1 = 12, ConversionFactor2 = 1 }
        };
        // The first barcode carries spaces that Save trims to 8690001.
        var barcodes = new List<ProductBarcode> { new() { UnitId = adet, Barcode = " 8690001 " }, new() { UnitId = koli, Barcode = "8690012" } };
        // There are two general prices, sale and purchase, with no list and no branch, plus a sale
        // price in the list. GetGeneralSalePrices later returns 120, not the 110 list price, so
        // general lookups ignore rows that have a PriceListId.
        var prices = new List<ProductPrice>
        {
            new() { UnitId = adet, PriceType = PriceType.Satis, Price = 120m, CurrencyId = DefaultCurrency, IsTaxIncluded = true, IsActive = true },
            new() { UnitId = adet, PriceType = PriceType.Alis, Price = 60m, CurrencyId = DefaultCurrency, IsActive = true },
            new() { UnitId = adet, PriceType = PriceType.Satis, Price = 110m, CurrencyId = DefaultCurrency, PriceListId = priceList, IsActive = true }
        };
        var recipe = new List<ProductRecipe> { new() { ComponentProductId = bread.Id, Quantity = 1m, UnitId = adet } };
        // GetConsumeSettings(0) gives the settings of a product not yet saved, with a row for the
        // session branch that is pointed at the kitchen warehouse before saving.
        var consume = new ProductService().GetConsumeSettings(0);
        consume.Single(c => c.BranchId == Branch).ConsumeWarehouseId = wh.Id;
        // The third option has a blank group name and is expected to be dropped on save, leaving
        // Az and Çok.
        var options = new List<ProductOption>
        {
            new() { GroupName = "Pişme", Name = "Az", SortOrder = 1 }, new() { GroupName = "Pişme", Name = "Çok", PriceDelta = 5m, SortOrder = 2 },
            new() { GroupName = " ", Name = "boş" }
        };
        // Only the second image is main. GetImages keeps insertion order (false, true), and
        // GetMainImage returns the main image's bytes.
        var images = new List<ProductImage> { new() { Image = [9, 9] }, new() { Image = [7, 7, 7], IsMain = true } };
        // The whitespace-only description is dropped, and the other two keep their order.
        var descs = new List<ProductDescription> { new() { Description = "Soğansız" }, new() { Description = "  " }, new() { Description = "Acılı" } };

        var svc = new ProductService();
        // The category ids include burger twice, and the stored set holds it once. The argument
        // order is categories, images, descriptions, units, barcodes, prices, recipe, consume
        // settings, user, options.
        svc.Save(p, [burger.Id, menu.Id, burger.Id], images, descs, units, barcodes, prices, recipe, consume, UserId, options);
        // Save writes the normalised code back onto p and sets p.Id, which every read below relies
        // on.
        Assert.Equal("HMB01", p.Code);

        var row = svc.GetAll().Single(x => x.Id == p.Id);
        // GetAll rows carry joined display values: the trimmed name, the sales tax group's name
        // and the category names.
        Assert.Equal(("Hamburger", "KDV %10", true), (row.Name, row.SalesTaxName, row.IsSpicy));
        Assert.Contains("Ana Yemek", row.CategoryNames);
        Assert.Equal(new[] { burger.Id, menu.Id }, svc.GetById(p.Id)!.CategoryIds.Order());
        var savedUnits = svc.GetUnits(p.Id);
        Assert.Equal(adet, savedUnits[0].UnitId);
        Assert.True(savedUnits[0].IsMainUnit);
        Assert.Equal(12m, savedUnits.Single(u => u.UnitId == koli).ConversionFactor1);
        Assert.Equal(new[] { "8690001", "8690012" }, svc.GetBarcodes(p.Id).Select(b => b.Barcode));
        Assert.Equal(3, svc.GetPrices(p.Id).Count);
        Assert.Equal(120m, svc.GetGeneralSalePrices()[p.Id].Price);
        Assert.Equal(60m, svc.GetGeneralPrices(PriceType.Alis)[p.Id].Price);
        // Recipe rows come back with the component's name, which the Product helper built as "Ürün
        // " plus the code.
        Assert.Equal("Ürün EKMEK", Assert.Single(svc.GetRecipe(p.Id)).ComponentName);
        Assert.Equal(wh.Id, svc.GetConsumeSettings(p.Id).Single(c => c.BranchId == Branch).ConsumeWarehouseId);
        Assert.Equal(new[] { "Az", "Çok" }, svc.GetOptions(p.Id).Select(o => o.Name));
        Assert.Equal(new[] { "Soğansız", "Acılı" }, svc.GetDescriptions(p.Id).Select(d => d.Description));
        var imgs = svc.GetImages(p.Id);
        Assert.Equal(new[] { false, true }, imgs.Select(i => i.IsMain));
        Assert.Equal(new byte[] { 7, 7, 7 }, svc.GetMainImage(p.Id));

        // Editing: the window reloads every list, drops one barcode and one option, and saves again.
        var again = svc.GetById(p.Id)!;
        // Deleting works by removing items from the loaded lists: Save replaces the stored
        // barcodes and options with what it receives.
        var b2 = svc.GetBarcodes(p.Id); b2.RemoveAt(1);
        var o2 = svc.GetOptions(p.Id); o2.RemoveAt(0);
        // Every other list is reloaded and passed back unchanged, so prices and images must keep
        // their counts of 3 and 2 after the replace.
        svc.Save(again, again.CategoryIds, svc.GetImages(p.Id), svc.GetDescriptions(p.Id), svc.GetUnits(p.Id), b2,
            svc.GetPrices(p.Id), svc.GetRecipe(p.Id), svc.GetConsumeSettings(p.Id), UserId, o2);
        Assert.Single(svc.GetBarcodes(p.Id));
        Assert.Equal("Çok", Assert.Single(svc.GetOptions(p.Id)).Name);
        Assert.Equal(3, svc.GetPrices(p.Id).Count);
        Assert.Equal(2, svc.GetImages(p.Id).Count);

        // The helper passes HMB01, which equals the stored normalised code, so the save is
        // refused.
        Assert.Throws<InvalidOperationException>(() => Product("HMB01"));
    }

    [Fact]
    public void Price_tools_price_lists_branch_transfer_and_sales_stop()
    {
        TestDb.NewCompany("FIYAT");
        var p = Product("KOLA");
        var q = Product("SU");
        var unit = Unit();
        var svc = new ProductService();

        // Price lists page.
        var lists = new PriceListService();
        // Create returns an id and stores the code upper-cased as BAYI. A lower-case repeat then
        // throws, so uniqueness is checked after normalising.
        var pl = lists.Create("Bayi", "Bayi Fiyatları", UserId);
        Assert.Contains(lists.GetAll(), x => x.Id == pl && x.Code == "BAYI");
        Assert.Throws<InvalidOperationException>(() => lists.Create("bayi", "x", UserId));

        // Bulk price / matrix tools: the general price is inserted once, then updated in place.
        svc.UpsertGeneralSalePrice(p.Id, unit, 30m, true, DefaultCurrency, UserId);
        svc.UpsertGeneralPrice(p.Id, unit, PriceType.Satis, 35m, true, DefaultCurrency, UserId);
        Assert.Equal(35m, svc.GetGeneralSalePrices()[p.Id].Price);
        Assert.Single(svc.GetPrices(p.Id));
        // Scoped prices carry a branch or a price list. GetScopedPrices then returns three rows:
        // p's general price, this branch price and q's list price, with branch and list names
        // joined in.
        svc.AddScopedPrice(p.Id, new ProductPrice { UnitId = unit, PriceType = PriceType.Satis, Price = 33m, CurrencyId = DefaultCurrency, BranchId = Branch }, UserId);
        svc.AddScopedPrice(q.Id, new ProductPrice { UnitId = unit, PriceType = PriceType.Satis, Price = 9m, CurrencyId = DefaultCurrency, PriceListId = pl }, UserId);
        var scoped = svc.GetScopedPrices();
        Assert.Equal(3, scoped.Count);
        var branchPrice = scoped.Single(x => x.BranchId == Branch);
        Assert.Equal(Session.CurrentBranch!.Name, branchPrice.BranchName);
        Assert.Equal("Bayi Fiyatları", scoped.Single(x => x.PriceListId == pl).PriceListName);
        // Updates the branch price by row id, from 33 to 32.
        svc.UpdatePriceById(branchPrice.Id, 32m, false, UserId);
        Assert.Equal(32m, svc.GetPrices(p.Id).Single(x => x.BranchId == Branch).Price);

        // Price transfer to a second branch.
        var second = SecondBranch();
        var transfer = new PriceTransferService();
        // Both runs report 1 price copied, and only one row exists for the second branch
        // afterwards, so a repeated transfer overwrites instead of duplicating.
        Assert.Equal(1, transfer.Transfer(Branch, second.Id, UserId));
        Assert.Equal(1, transfer.Transfer(Branch, second.Id, UserId));
        Assert.Equal(32m, svc.GetPrices(p.Id).Single(x => x.BranchId == second.Id).Price);
        // A transfer from a branch to itself is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => transfer.Transfer(Branch, Branch, UserId));
        svc.DeletePriceById(branchPrice.Id, UserId);
        Assert.DoesNotContain(svc.GetPrices(p.Id), x => x.Id == branchPrice.Id);

        // Sales stop page, per branch.
        var stops = new ProductBranchSettingsService();
        // The flag is set for every listed product in one branch. The next call clears q only, so
        // p stays stopped.
        stops.SetSalesStopped([p.Id, q.Id], Branch, true, UserId);
        stops.SetSalesStopped([q.Id], Branch, false, UserId);
        var status = stops.GetSalesStatus(Branch);
        Assert.True(status.Single(s => s.ProductId == p.Id).IsSalesStopped);
        Assert.False(status.Single(s => s.ProductId == q.Id).IsSalesStopped);
        // Stops are kept per branch, so none appear for the second branch.
        Assert.All(stops.GetSalesStatus(second.Id), s => Assert.False(s.IsSalesStopped));
    }

    [Fact]
    public void Csv_import_flags_a_bad_row_creates_products_and_updates_them_on_a_second_run()
    {
        TestDb.NewCompany("CSV");
        TaxGroup("KDV10", 10m);
        TaxGroup("KDV20", 20m);
        var cats = new ProductCategoryService();
        foreach (var c in new[] { "ANAYEMEK", "ICECEK", "SOGUK" })
            cats.Save(new ProductCategory { Code = c, Name = c, IsActive = true }, UserId);
        var svc = new CsvImportService();
        // Scope "Genel (tüm şubeler)": the window's Val gives no target branch.
        var opts = new CsvImportOptions { DefaultUnitId = Unit(), DefaultCurrencyId = DefaultCurrency, TargetBranchId = null };

        // CsvImportWindow: the sample file as saved, plus a row with an unknown unit and a bad price.
        var file = Path.GetTempFileName();
        try
        {
            // The sample is written with a UTF-8 byte order mark, followed by two extra
            // semicolon-separated rows: one with an unknown unit code and a non-numeric price, one
            // with an empty code.
            File.WriteAllText(file, svc.BuildSample() + "BAD1;Hatalı;;KUTUX;;;;YOK;;abc;;;\n;Kodsuz;;;;;;;;;;;\n", new System.Text.UTF8Encoding(true));
            var rows = svc.ParseAndValidate(file, opts);
            // The sample contributes two rows, HMB001 and CLA001, both valid; the two added rows
            // are invalid.
            Assert.Equal(4, rows.Count);
            Assert.Equal(2, rows.Count(r => r.IsValid));
            // Errors are collected per row rather than stopping at the first, so BAD1 carries both
            // the unit and the price message.
            var bad = rows.Single(r => r.Code == "BAD1");
            Assert.Contains("Birim kodu bulunamadı", bad.Error);
            Assert.Contains("Fiyat sayısal olmalı", bad.Error);
            Assert.Contains("Kod zorunlu", rows.Single(r => r.Name == "Kodsuz").Error);
            var cola = rows.Single(r => r.Code == "CLA001");
            // CLA001's category column resolves to two of the three categories created above, and
            // its price parses to 35.5.
            Assert.Equal(2, cola.ResolvedCategoryIds.Count);
            Assert.Equal(35.5m, cola.Price);

            // Only valid rows are imported: 2 created, and the two invalid rows count as neither
            // updated nor failed.
            var result = svc.Import(rows, UserId);
            Assert.Equal((2, 0, 0), (result.Created, result.Updated, result.Failed));
            var products = new ProductService();
            var hmb = products.GetAll().Single(x => x.Code == "HMB001");
            Assert.Equal("8690000000001", Assert.Single(products.GetBarcodes(hmb.Id)).Barcode);
            var general = Assert.Single(products.GetPrices(hmb.Id));
            Assert.Equal((120m, (int?)null, true, true), (general.Price, general.BranchId, general.IsActive, general.IsTaxIncluded));
            // The sales screens sell both at their CSV prices: the general one, and CLA001's for MERKEZ.
            static decimal Sold(string code) => new PosCatalogService().GetProducts(Branch).Single(x => x.Code == code).Price;
            Assert.Equal((120m, 35.5m), (Sold("HMB001"), Sold("CLA001")));

            // Second run: existing codes are refused unless updating is on.
            Assert.All(svc.ParseAndValidate(file, opts).Where(r => r.Code is "HMB001" or "CLA001"), r => Assert.False(r.IsValid));
            opts.UpdateExisting = true;
            // With a target branch, the update run leaves HMB001 with a single price scoped to the
            // session branch instead of the general one.
            opts.TargetBranchId = Branch;
            var again = svc.ParseAndValidate(file, opts);
            Assert.True(again.Single(r => r.Code == "HMB001").ExistsInDb);
            // Import runs twice on the same rows. The first call reports 0 created and the second
            // 2 updated, so both runs update instead of creating.
            Assert.Equal((0, 2), (svc.Import(again, UserId).Created, svc.Import(again, UserId).Updated));
            Assert.Single(products.GetAll(), x => x.Code == "HMB001");
            Assert.Equal(Branch, Assert.Single(products.GetPrices(hmb.Id)).BranchId);
            Assert.Equal(120m, Sold("HMB001"));
        }
        finally { File.Delete(file); }
    }
}
