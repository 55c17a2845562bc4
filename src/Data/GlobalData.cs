/*
 * Holds the warehouse tables as lists read through one long-lived context, which keeps tracking
 * every loaded row. LoadDatabase swaps in a new context and new lists. SaveDatabase adds untracked
 * list rows, deletes tracked rows missing from their list, and saves, so edits made to loaded
 * objects are written through change tracking. Notifications and incoming transactions are not
 * kept here. The Excel export reads the in-memory opname list.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using JalvoRio.Models;

namespace JalvoRio.Data
{
    // Data gudang di memori, dimuat dari database saat start dan disimpan lewat SaveDatabase()
    public static class GlobalData
    {
        private static readonly object dbLock = new();
        private static AppDbContext db;

        public static List<AppUser> UserDb { get; private set; }
        public static List<Stock> StockDb { get; private set; }
        public static List<OutboundTransaction> OutboundDb { get; private set; }
        public static List<ProcurementRequest> ProcurementDbRequests { get; private set; }
        public static List<MtcRequest> MtcDbRequests { get; private set; }
        public static List<StockOpname> OpnameDb { get; private set; }

        public static void LoadDatabase()
        {
            lock (dbLock)
            {
                // Objects from the previous lists stop being tracked here, so callers must look
                // rows up again in the new lists.
                db?.Dispose();
                db = new AppDbContext();
                UserDb = db.Users.ToList();
                StockDb = db.Stocks.ToList();
                OutboundDb = db.OutboundTransactions.ToList();
                ProcurementDbRequests = db.ProcurementRequests.ToList();
                MtcDbRequests = db.MtcRequests.ToList();
                OpnameDb = db.StockOpnames.ToList();
            }
        }

        // Baris baru disisipkan (Id baru masuk ke objek yang sama), yang berubah diperbarui, yang dihapus dari list ikut dihapus
        public static void SaveDatabase()
        {
            lock (dbLock)
            {
                Sync(db.Users, UserDb);
                Sync(db.Stocks, StockDb);
                Sync(db.OutboundTransactions, OutboundDb);
                Sync(db.ProcurementRequests, ProcurementDbRequests);
                Sync(db.MtcRequests, MtcDbRequests);
                Sync(db.StockOpnames, OpnameDb);
                db.SaveChanges();
            }
        }

        private static void Sync<T>(DbSet<T> set, List<T> list) where T : class
        {
            // Detached rows are those put in the list since the last load. ToList fixes the set
            // before Add changes their state.
            foreach (var row in list.Where(r => db.Entry(r).State == EntityState.Detached).ToList())
            {
                set.Add(row);
            }
            // Local includes the rows just added, which are in the list and so are kept. ToList is
            // needed because RemoveRange changes Local.
            set.RemoveRange(set.Local.Except(list).ToList());
        }

        public static byte[] GenerateExcelInventoryBlock(string block, string title)
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add(block);
            sheet.Cell(1, 1).Value = title;
            // The header goes in row 3 and the records, newest first, from row 4, leaving row 2
            // empty. The block argument only names the sheet.
            sheet.Cell(3, 1).InsertData(new[] { new object[] { "ID", "Tanggal", "SKU", "Lokasi", "Expected", "Actual" } }
                .Concat(OpnameDb.OrderByDescending(o => o.TransDate)
                    .Select(o => new object[] { o.Id, o.TransDate, o.SKU, o.Location, o.Expected, o.Actual })));
            sheet.Columns().AdjustToContents();

            using var stream = new MemoryStream();
            workbook.SaveAs(stream);
            return stream.ToArray();
        }
    }
}
