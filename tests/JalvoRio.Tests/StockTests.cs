/*
 * Runs outbound and opname cases over HTTP. AddStock writes a stock row with a unique SKU and
 * location into GlobalData and saves it, so the app sees it at once. The tests then assert on that
 * same object as the controllers change its quantity, and fresh contexts check what reached the
 * database.
 */
using System.Net;
using ClosedXML.Excel;
using JalvoRio.Data;
using JalvoRio.Models;
using Xunit;

namespace JalvoRio.Tests
{
    // OutboundController and StockOpnameController
    public class StockTests : AppTest
    {
        public StockTests(AppFactory factory) : base(factory) { }

        private static Stock AddStock(int quantity)
        {
            // A unique SKU and location keep rows from other tests out of the lookups by SKU and
            // out of the location check in the opname index.
            var stock = new Stock { SKU = Unique("SKU-"), Name = "Kabel", Category = "Listrik", Quantity = quantity, Unit = "roll", Location = Unique("Rak "), Group = "PROCUREMENT" };
            GlobalData.StockDb.Add(stock);
            GlobalData.SaveDatabase();
            return stock;
        }

        [Fact]
        public async Task OutboundTakesTheQuantityFromStockAndDeleteGivesItBack()
        {
            var stock = AddStock(10);
            var admin = await SignIn();
            Assert.Contains(stock.SKU, await admin.GetStringAsync("/Outbound/Create"));

            // Taking 4 from 10 leaves 6. The new transaction gets the highest Id and copies name
            // and category from the stock row.
            var response = await Post(admin, "/Outbound/Create", ("SKU", stock.SKU), ("Unit", "roll"), ("Quantity", "4"));
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Equal(6, stock.Quantity);
            var trx = GlobalData.OutboundDb.Single(o => o.SKU == stock.SKU);
            Assert.Equal((GlobalData.OutboundDb.Max(o => o.Id), "Kabel", "Listrik"), (trx.Id, trx.ItemName, trx.Category));
            var index = await admin.GetStringAsync("/Outbound");
            // The success message appears on the index the redirect leads to.
            Assert.Contains($"Berhasil mengeluarkan Kabel dari SKU: {stock.SKU}!", index);

            // Deleting gives the 4 back, 6 + 4 = 10, and removes the transaction from the
            // database.
            await admin.GetAsync($"/Outbound/Delete?id={trx.Id}");
            Assert.Equal(10, stock.Quantity);
            using var db = new AppDbContext();
            Assert.Null(db.OutboundTransactions.Find(trx.Id));
            Assert.Equal(10, db.Stocks.Single(s => s.SKU == stock.SKU).Quantity);
        }

        [Fact]
        public async Task OutboundRefusesTooMuchOrAnUnknownSkuAndUnitAndChangesNothing()
        {
            var stock = AddStock(5);
            var admin = await SignIn();
            var count = GlobalData.OutboundDb.Count;

            // 6 is more than the 5 held, so the form comes back with the available amount. The
            // responses are read directly, not through a redirect.
            var tooMuch = await Post(admin, "/Outbound/Create", ("SKU", stock.SKU), ("Unit", "roll"), ("Quantity", "6"));
            Assert.Contains("Stok tidak cukup! Tersedia: 5 roll", await tooMuch.Content.ReadAsStringAsync());
            // The unit must match as well: the same SKU with another unit is not found.
            var otherUnit = await Post(admin, "/Outbound/Create", ("SKU", stock.SKU), ("Unit", "meter"), ("Quantity", "1"));
            Assert.Contains("Item dengan SKU dan Unit tersebut tidak ditemukan di database Stok!", await otherUnit.Content.ReadAsStringAsync());

            Assert.Equal(5, stock.Quantity);
            Assert.Equal(count, GlobalData.OutboundDb.Count);
        }

        [Fact]
        public async Task OpnameRecordsTheOldQuantityAndSetsTheStockToTheCount()
        {
            var stock = AddStock(12);
            var admin = await SignIn();
            Assert.Contains(stock.SKU, await admin.GetStringAsync("/StockOpname/Create"));

            // A count at the stock's own location records the old 12 as expected and sets the
            // quantity to 9.
            await Post(admin, "/StockOpname/Create", ("SKU", stock.SKU), ("Location", stock.Location), ("Actual", "9"));
            // A location with no stock row records 0 as expected and leaves the quantity at 9.
            await Post(admin, "/StockOpname/Create", ("SKU", stock.SKU), ("Location", "Rak lain"), ("Actual", "3"));

            var records = GlobalData.OpnameDb.Where(o => o.SKU == stock.SKU).OrderBy(o => o.Id).ToList();
            Assert.Equal(new[] { (12, 9), (0, 3) }, records.Select(o => (o.Expected, o.Actual)));
            Assert.Equal(9, stock.Quantity);
            var index = await admin.GetStringAsync("/StockOpname");
            Assert.Contains("Audit berhasil disimpan dan stok global telah sinkron!", index);
            // The index lists newest first, so the later record comes before the earlier one.
            Assert.True(index.IndexOf("Rak lain") < index.IndexOf(stock.Location));
        }

        [Fact]
        public async Task ExportHoldsTheTitleTheHeaderAndOneRowPerOpname()
        {
            var stock = AddStock(7);
            var admin = await SignIn();
            await Post(admin, "/StockOpname/Create", ("SKU", stock.SKU), ("Location", stock.Location), ("Actual", "6"));

            var response = await admin.GetAsync("/StockOpname/ExportStockOpnameExcel");
            // The export is served as an xlsx workbook.
            Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", response.Content.Headers.ContentType.MediaType);
            using var workbook = new XLWorkbook(await response.Content.ReadAsStreamAsync());
            var sheet = workbook.Worksheet(1);
            Assert.Equal("Laporan Riwayat Stock Opname (Audit Gudang)", sheet.Cell(1, 1).GetString());
            Assert.Equal("SKU", sheet.Cell(3, 3).GetString());
            // Every opname record in GlobalData has one row; the title and header rows are the two
            // other rows used.
            Assert.Equal(GlobalData.OpnameDb.Count, sheet.RowsUsed().Count() - 2);
            var row = sheet.RowsUsed().Single(r => r.Cell(3).GetString() == stock.SKU);
            // Columns 4 to 6 hold location, expected and actual.
            Assert.Equal((stock.Location, 7, 6), (row.Cell(4).GetString(), row.Cell(5).GetValue<int>(), row.Cell(6).GetValue<int>()));
        }

        [Fact]
        public async Task CpanIsRefusedOutboundChangesAndStockOpname()
        {
            var stock = AddStock(3);
            var (cpan, _) = await NewUser();

            // A CPAN user gets 403 on each outbound change and every opname page, and the quantity
            // stays 3.
            Assert.Equal(HttpStatusCode.Forbidden, (await cpan.GetAsync("/Outbound/Create")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await Post(cpan, "/Outbound/Create", ("SKU", stock.SKU), ("Unit", "roll"), ("Quantity", "1"))).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await cpan.GetAsync("/Outbound/Delete?id=1")).StatusCode);
            foreach (var url in new[] { "/StockOpname", "/StockOpname/Create", "/StockOpname/ExportStockOpnameExcel" })
            {
                Assert.Equal(HttpStatusCode.Forbidden, (await cpan.GetAsync(url)).StatusCode);
            }
            Assert.Equal(3, stock.Quantity);
        }
    }
}
