/*
 * Drives the back-office money services the way the finance windows do, then checks balances,
 * movement lists, extracts, customer (cari) totals and report rows. Each test calls
 * TestDb.NewCompany to start from a fresh company, creates its tills, bank accounts, POS devices
 * and customers through the BackOfficeSetup helpers, and posts movements. It then reads the
 * results back through separate service instances, so each assertion sees what was stored. CariNet
 * links the money movements to the customer ledger: a positive net means the customer owes, a
 * negative one means the company owes them. Most tests end with inputs the services refuse and the
 * exception type each one raises.
 */
using SellaNor.Models;
using SellaNor.Services;
using static SellaNor.Tests.BackOffice.BackOfficeSetup;

namespace SellaNor.Tests.BackOffice;

/// <summary>Cash, bank, POS, cheques, meal vouchers and expenses as the finance windows drive them.</summary>
public class MoneyTests
{
    /// <summary>
    /// Sums Debt minus Credit over the customer's balance rows. A collection of 50 from a customer
    /// therefore shows as -50, and a payment of 40 to a supplier shows as +40.
    /// </summary>
    static decimal CariNet(int customerId) =>
        new CariHareketService().GetBalances().Where(b => b.CustomerId == customerId).Sum(b => b.Debt - b.Credit);

    [Fact]
    public void Cash_till_takes_manual_entries_a_customer_collection_and_a_transfer()
    {
        TestDb.NewCompany("KASA");
        var k1 = CashRegister("K1");
        var k2 = CashRegister("K2");
        var cust = Customer("C1");
        var cash = new CashMovementService();

        // KasaWindow: manual in/out, customer collection, transfer to another till of the branch.
        cash.AddManual(k1.Id, CashMovementType.Giris, 100m, "açılış", UserId);
        cash.AddManual(k1.Id, CashMovementType.Cikis, 30m, null, UserId);
        cash.AddCari(k1.Id, true, 50m, cust.Id, "tahsilat", UserId);
        cash.Transfer(k1.Id, k2.Id, 20m, null, UserId);

        var bal = cash.GetBalances(Branch);
        // K1 ends at 100: 100 in, minus 30 out, plus 50 collected, minus 20 transferred. K2 holds
        // only the 20 it received.
        Assert.Equal(100m, bal.Single(b => b.CashRegisterId == k1.Id).Balance);
        Assert.Equal(20m, bal.Single(b => b.CashRegisterId == k2.Id).Balance);
        var moves = cash.GetMovements(k1.Id, 100);
        // K1 has four movements and the transfer posted last is moves[0], so the list comes back
        // newest first. The outgoing half of the transfer names K2 as its counterpart.
        Assert.Equal(4, moves.Count);
        Assert.Equal(CashMovementType.TransferCikis, moves[0].Type);
        Assert.Equal(k2.Id, moves[0].CounterCashRegisterId);
        // The 50 collection credits the customer, so their net is -50.
        Assert.Equal(-50m, CariNet(cust.Id));

        // Tahsilat is refused as a manual kind, a transfer into the same till is refused and a
        // zero amount is refused, each with ArgumentException.
        Assert.Throws<ArgumentException>(() => cash.AddManual(k1.Id, CashMovementType.Tahsilat, 5m, null, UserId));
        Assert.Throws<ArgumentException>(() => cash.Transfer(k1.Id, k1.Id, 5m, null, UserId));
        Assert.Throws<ArgumentException>(() => cash.AddManual(k1.Id, CashMovementType.Giris, 0m, null, UserId));
    }

    [Fact]
    public void Dekont_kinds_post_to_cash_bank_and_pos_with_their_customer_entries()
    {
        TestDb.NewCompany("DEK");
        var kasa = CashRegister("K1");
        var bank = Bank("B1");
        var acc1 = BankAccount("H1", bank.Id);
        var acc2 = BankAccount("H2", bank.Id);
        var pos = Pos("P1", bank.Id);
        var supplier = Customer("T1", CustomerType.Tedarikci);
        var cust = Customer("M1");

        // DekontWindow: KasaCikis with a supplier, BankaGiris without, BankaCikis with a supplier, KartTahsilat/KartOdeme.
        new CashMovementService().AddCari(kasa.Id, tahsilat: false, amount: 40m, customerId: supplier.Id, note: null, userId: UserId);
        var banks = new BankMovementService();
        banks.AddManual(acc1.Id, BankMovementType.Giris, 500m, null, null, UserId);
        banks.AddManual(acc1.Id, BankMovementType.Odeme, 120m, supplier.Id, "fatura", UserId);
        var poss = new PosMovementService();
        poss.AddManual(pos.Id, BankMovementType.Tahsilat, 80m, cust.Id, null, UserId);
        poss.AddManual(pos.Id, BankMovementType.Odeme, 10m, cust.Id, "iade", UserId);
        // BankaWindow: transfer between accounts.
        banks.Transfer(acc1.Id, acc2.Id, 100m, null, UserId);

        // The till may go negative. Nothing was ever put into it, so the 40 payment leaves -40.
        Assert.Equal(-40m, new CashMovementService().GetBalances(Branch).Single().Balance);
        var bb = banks.GetBalances();
        // H1 gets 500 in, pays 120 and transfers 100 out, leaving 280. H2 holds the 100 it
        // received.
        Assert.Equal(280m, bb.Single(b => b.BankAccountId == acc1.Id).Balance);
        Assert.Equal(100m, bb.Single(b => b.BankAccountId == acc2.Id).Balance);
        // The POS balance is 80 collected minus 10 refunded, which is 70.
        Assert.Equal(70m, poss.GetBalances().Single(b => b.PosId == pos.Id).Balance);
        // An outgoing bank movement is listed with a negative Amount, here -120, and carries the
        // customer's name.
        Assert.Contains(banks.GetMovements(acc1.Id, 200), m => m.Type == BankMovementType.Odeme && m.CustomerName == supplier.Name && m.Amount == -120m);
        Assert.Contains(poss.GetMovements(pos.Id, 200), m => m.Type == BankMovementType.Tahsilat && m.CustomerName == cust.Name);
        // The supplier is owed 40 from cash plus 120 from the bank, so their net is 160. The
        // customer's -80 collection plus the 10 refund gives -70.
        Assert.Equal(160m, CariNet(supplier.Id));
        Assert.Equal(-70m, CariNet(cust.Id));

        // Report windows: BankaBakiye and PosBakiye list the same balances.
        var f = new ReportFilter();
        // Report rows are object arrays. Column 0 holds the account or device code and column 4
        // its balance, matching the service balances above.
        Assert.Contains(ReportBuilders.BankaBakiye(f).Rows, r => (string)r[0] == acc1.Code && (decimal)r[4] == 280m);
        Assert.Contains(ReportBuilders.PosBakiye(f).Rows, r => (string)r[0] == pos.Code && (decimal)r[4] == 70m);

        // A bank Tahsilat with no customer and a POS TransferGiris are each refused with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => banks.AddManual(acc1.Id, BankMovementType.Tahsilat, 5m, null, null, UserId));
        Assert.Throws<ArgumentException>(() => poss.AddManual(pos.Id, BankMovementType.TransferGiris, 5m, cust.Id, null, UserId));
    }

    [Fact]
    public void Extracts_of_cash_pos_and_bank_carry_the_opening_and_running_balance()
    {
        TestDb.NewCompany("EXT");
        var kasa = CashRegister("K1");
        var bank = Bank("B1");
        var acc = BankAccount("H1", bank.Id);
        var pos = Pos("P1", bank.Id);
        var cust = Customer("M1");
        new CashMovementService().AddManual(kasa.Id, CashMovementType.Giris, 100m, "ilk", UserId);
        new CashMovementService().AddManual(kasa.Id, CashMovementType.Cikis, 25m, null, UserId);
        new BankMovementService().AddManual(acc.Id, BankMovementType.Giris, 300m, null, null, UserId);
        new PosMovementService().AddManual(pos.Id, BankMovementType.Tahsilat, 60m, cust.Id, null, UserId);

        // ExtractWindow: account lists as the window filters them, then the extract over a date range.
        Assert.Contains(new CashRegisterService().GetAll(false), x => x.Id == kasa.Id && x.IsActive && x.BranchId == Branch);
        var ex = new ExtractService();
        var today = DateTime.Today;
        // The seven-day range covers today, and nothing comes before it in a fresh company, so
        // Opening is 0.
        var c = ex.GetCashExtract(kasa.Id, today.AddDays(-7), today);
        Assert.Equal(0m, c.Opening);
        Assert.Equal(2, c.Rows.Count);
        Assert.Equal(100m, c.Rows[0].In);
        Assert.Equal(25m, c.Rows[1].Out);
        // Running adds In and subtracts Out row by row: 100, then 100 - 25 = 75. That last value
        // is also Closing.
        Assert.Equal(75m, c.Rows[1].Running);
        Assert.Equal((100m, 25m, 75m), (c.TotalIn, c.TotalOut, c.Closing));
        Assert.Equal("ilk", c.Rows[0].Note);

        // A range after every movement has no rows and opens at the balance carried forward, which
        // is 75.
        var later = ex.GetCashExtract(kasa.Id, today.AddDays(1), today.AddDays(2));
        Assert.Equal(75m, later.Opening);
        Assert.Empty(later.Rows);
        // A one-day range for today still holds the 300 deposit, so Closing is 300.
        Assert.Equal(300m, ex.GetBankExtract(acc.Id, today, today).Closing);
        var p = ex.GetPosExtract(pos.Id, today, today);
        Assert.Equal(60m, Assert.Single(p.Rows).In);
    }

    [Fact]
    public void Cheques_and_notes_move_through_portfolio_collection_and_bounce()
    {
        TestDb.NewCompany("CEK");
        var bank = Bank("B1");
        var acc = BankAccount("H1", bank.Id);
        var cust = Customer("M1");
        var supplier = Customer("T1", CustomerType.Tedarikci);
        var svc = new CheckNoteService();
        // Local builder for test paper. Each item starts in Portfoyde in the default currency,
        // with a serial made from its amount so that items in this test differ.
        CheckNote New(CheckNoteKind k, CheckDirection d, int customerId, decimal amount, int dueDays) => new()
        {
            BranchId = Branch, Kind = k, Direction = d, CustomerId = customerId, Serial = "S" + amount,
            Amount = amount, CurrencyId = DefaultCurrency, IssueDate = DateTime.Today, DueDate = DateTime.Today.AddDays(dueDays),
            Status = CheckStatus.Portfoyde
        };

        // CekSenetEditWindow: a received cheque, a received note and a given cheque.
        var c1 = svc.Add(New(CheckNoteKind.Cek, CheckDirection.Alinan, cust.Id, 1000m, 10), UserId);
        var c2 = svc.Add(New(CheckNoteKind.Senet, CheckDirection.Alinan, cust.Id, 400m, 90), UserId);
        var c3 = svc.Add(New(CheckNoteKind.Cek, CheckDirection.Verilen, supplier.Id, 250m, 5), UserId);
        // Adding received paper credits the customer at once: 1000 + 400 gives -1400. The given
        // cheque of 250 debits the supplier.
        Assert.Equal(-1400m, CariNet(cust.Id));
        Assert.Equal(250m, CariNet(supplier.Id));

        // CekVadeWindow: received cheque to the bank, given cheque paid from it, note bounced twice (one reversal).
        svc.CollectToBank(c1, acc.Id, UserId);
        svc.CollectToBank(c3, acc.Id, UserId);
        svc.ChangeStatus(c2, CheckStatus.Tahsilde, UserId);
        svc.ChangeStatus(c2, CheckStatus.Karsiliksiz, UserId);
        // The note is marked Karsiliksiz a second time while already in that status.
        svc.ChangeStatus(c2, CheckStatus.Karsiliksiz, UserId);

        var all = svc.GetAll();
        Assert.Equal(CheckStatus.Tahsil, all.Single(n => n.Id == c1).Status);
        Assert.Equal(CheckStatus.Odendi, all.Single(n => n.Id == c3).Status);
        Assert.Equal(CheckStatus.Karsiliksiz, all.Single(n => n.Id == c2).Status);
        Assert.Equal(2, svc.GetAll(CheckDirection.Alinan).Count);
        // The account ends at 1000 - 250 = 750.
        Assert.Equal(750m, new BankMovementService().GetBalances().Single(b => b.BankAccountId == acc.Id).Balance);
        // The bounce adds the 400 back only once despite the two calls: -1400 + 400 = -1000.
        // Collecting c1 to the bank leaves the customer ledger unchanged.
        Assert.Equal(-1000m, CariNet(cust.Id));
        // A second collection of c1 is refused with InvalidOperationException. Adding paper with a
        // zero amount is refused with ArgumentException.
        Assert.Throws<InvalidOperationException>(() => svc.CollectToBank(c1, acc.Id, UserId));
        Assert.Throws<ArgumentException>(() => svc.Add(New(CheckNoteKind.Cek, CheckDirection.Alinan, cust.Id, 0m, 1), UserId));

        // Report windows: portfolio lists all three; the due warning only open ones (none left open).
        Assert.Equal(3, ReportBuilders.CekSenetPortfoy(new ReportFilter()).Rows.Count);
        var c4 = svc.Add(New(CheckNoteKind.Cek, CheckDirection.Alinan, cust.Id, 50m, 3), UserId);
        var due = ReportBuilders.VadeUyari(new ReportFilter { From = DateTime.Today.AddDays(-30), To = DateTime.Today });
        // The only due-warning row is the new 50 cheque c4. Column 6 carries its amount.
        Assert.Equal(50m, (decimal)Assert.Single(due.Rows)[6]);

        // A dollar cheque is not collected into the lira account.
        var usd = New(CheckNoteKind.Cek, CheckDirection.Alinan, cust.Id, 20m, 5);
        // Looks up USD among the active currencies. Single throws if the company does not have
        // exactly one such currency.
        usd.CurrencyId = new DefinitionService().GetActive<Currency>().Single(c => c.Code == "USD").Id;
        Assert.Throws<InvalidOperationException>(() => svc.CollectToBank(svc.Add(usd, UserId), acc.Id, UserId));
        // The refused collection posts nothing, so the balance stays at 750.
        Assert.Equal(750m, new BankMovementService().GetBalances().Single(b => b.BankAccountId == acc.Id).Balance);
    }

    [Fact]
    public void Meal_voucher_takings_are_invoiced_to_the_voucher_company()
    {
        TestDb.NewCompany("YMK");
        var voucher = new MealVoucherService().Save(new MealVoucher { Code = "MS", Name = "Multinet", IsActive = true }, UserId);
        var acc = new MealVoucherAccountService().Save(new MealVoucherAccount
        {
            BranchId = Branch, MealVoucherId = voucher.Id, Code = "MS1", Name = "Multinet Hesap", CurrencyId = DefaultCurrency, IsActive = true
        }, UserId);
        var company = Customer("MULTI", CustomerType.Musteri);
        var zone = Zone("S1");
        var product = Product("YEMEK");

        // A bill paid by meal voucher, the way the kiosk/payment windows settle it.
        var orders = new OrderService();
        // The customer with code PA is looked up in the company's data and used as the order's
        // customer.
        var pa = new CustomerService().GetAll().First(c => c.Code == "PA").Id;
        var order = orders.CreateOrder(Branch, zone.Id, pa, Array.Empty<int>(), UserId);
        // Two of the product at 45 each make the 90 that is settled below.
        orders.AddLine(order.Id, zone.Id, product.Id, 2m, 45m, 10m, null, 0, UserId);
        // The whole bill is settled by one meal-voucher payment line that points at the voucher
        // account.
        orders.SettleLines(order.Id, null, new[]
        {
            new PaymentLine { Kind = PaymentKind.YemekCeki, InstrumentId = acc.Id, CurrencyId = DefaultCurrency, Amount = 90m }
        }, null, UserId);

        // The voucher account's balance rises by the 90 received. The balance tuple's fields are
        // the lowercase id and balance.
        Assert.Contains(new MealVoucherMovementService().GetBalances(Branch), b => b.id == acc.Id && b.balance == 90m);

        // YemekCekiCikisWindow: the account's five-year extract gives the amount, then a sales invoice entry.
        var extract = new ExtractService().GetVoucherExtract(acc.Id, DateTime.Today.AddYears(-5), DateTime.Today);
        Assert.Equal(90m, extract.Closing);
        Assert.Equal(90m, Assert.Single(extract.Rows).In);
        // The extract's Closing of 90 becomes the Debt of a sales invoice against the voucher
        // company, which gives it a net of +90.
        new CariHareketService().AddManual(new CariHareket
        {
            BranchId = Branch, CustomerId = company.Id, TxnDate = DateTime.Today, DocType = CariDocType.SatisFaturasi,
            DocRefType = "YemekÇekiÇıkış", DocNo = "YC1", Description = "Yemek çeki satış faturası",
            CurrencyId = DefaultCurrency, Debt = extract.Closing, Credit = 0
        }, UserId);
        Assert.Equal(90m, CariNet(company.Id));
    }

    [Fact]
    public void Expenses_pay_from_cash_or_bank_and_appear_in_the_expense_report()
    {
        TestDb.NewCompany("GDR");
        var kasa = CashRegister("K1");
        var acc = BankAccount("H1", Bank("B1").Id);
        var types = new ExpenseTypeService();
        var rent = types.Save(new ExpenseType { Code = "KIRA", Name = "Kira", IsActive = true }, UserId);
        var salary = types.Save(new ExpenseType { Code = "MAAS", Name = "Maaş", IsSalary = true, IsActive = true }, UserId);
        // Only the two codes created here are counted, so any other expense types do not affect
        // the count.
        Assert.Equal(2, types.GetAll().Count(t => t.Code is "KIRA" or "MAAS"));

        // GiderEditWindow
        var svc = new ExpenseService();
        // Local builder. ExpenseDate carries the current time of day, so GetList(today, today)
        // must include entries timed after midnight on its end date.
        Expense New(int typeId, ExpensePayKind kind, int inst, decimal amount) => new()
        {
            BranchId = Branch, ExpenseTypeId = typeId, Amount = amount, CurrencyId = DefaultCurrency, PayKind = kind,
            InstrumentId = inst, ExpenseDate = DateTime.Today.Add(DateTime.Now.TimeOfDay), Description = "test"
        };
        svc.Save(New(rent.Id, ExpensePayKind.Kasa, kasa.Id, 1500m), UserId);
        svc.Save(New(rent.Id, ExpensePayKind.Banka, acc.Id, 700m), UserId);
        // An expense whose type has IsSalary set is refused from the cash till with
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => svc.Save(New(salary.Id, ExpensePayKind.Kasa, kasa.Id, 10m), UserId));

        var list = svc.GetList(DateTime.Today, DateTime.Today);
        Assert.Equal(2, list.Count);
        Assert.All(list, e => Assert.Equal("Kira", e.ExpenseTypeName));
        // Each saved expense gets its own code.
        Assert.NotEqual(list[0].Code, list[1].Code);
        // The till is at -1500 and the bank at -700. The refused salary expense posted nothing.
        Assert.Equal(-1500m, new CashMovementService().GetBalances(Branch).Single().Balance);
        Assert.Equal(-700m, new BankMovementService().GetBalances().Single().Balance);
        // Footer column 5 totals both expenses: 1500 + 700 = 2200.
        Assert.Equal(2200m, (decimal)ReportBuilders.Giderler(new ReportFilter { From = DateTime.Today, To = DateTime.Today }).Footer![5]);

        // CodeSeriesWindow: the company-wide expense series set inactive still numbers the next expense.
        new CodeSeriesService().Save(new CodeSeries { EntityType = CodeSeriesType.Gider, Prefix = "GD", Padding = 4, NextNumber = 50, IsActive = false }, UserId);
        var next = New(rent.Id, ExpensePayKind.Kasa, kasa.Id, 5m);
        svc.Save(next, UserId);
        // The prefix GD plus 50 padded to four digits gives GD0050, even though the series was
        // saved with IsActive false.
        Assert.Equal("GD0050", next.Code);
    }
}
