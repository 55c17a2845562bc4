using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using JalvoRio.Data;
using JalvoRio.Models;

namespace JalvoRio.Controllers
{
    /// <summary>
    /// All actions need one of the three warehouse roles.
    /// </summary>
    [Authorize(Roles = "MasterAdmin,Supervisor,StaffGudang")]
    public class StockOpnameController : Controller
    {
        // 1. Halaman Daftar Riwayat Audit
        public IActionResult Index()
        {
            // Mengambil riwayat langsung dari database
            var riwayat = GlobalData.OpnameDb.OrderByDescending(o => o.TransDate).ToList();
            return View(riwayat);
        }

        // 2. Halaman Form Input Audit Baru
        public IActionResult Create()
        {
            ViewBag.StockDb = GlobalData.StockDb;
            return View();
        }

        // 3. Proses Simpan & Sinkronisasi Stok Otomatis
        [HttpPost]
        public IActionResult Create(StockOpname model)
        {
            // Mencatat waktu opname secara spesifik sesuai WIB
            model.TransDate = DateTime.Now;

            // Mencari barang aslinya di Stok Opname Global dengan SKU dan Lokasi yang sama
            var itemKita = GlobalData.StockDb.FirstOrDefault(s => s.SKU == model.SKU && s.Location == model.Location);

            // Matched on SKU and location, ignoring unit and group; the first such row is
            // overwritten. For example, with stock 40 and a count of 37, Expected is 40, Actual is
            // 37, and stock becomes 37.
            if (itemKita != null)
            {
                // Catat stok lama "Seharusnya" ke dalam riwayat audit sebelum ditimpa
                model.Expected = itemKita.Quantity;

                // SINKRONISASI: Timpa angka fisik di Stok Opname Global agar sama dengan hasil Opname
                itemKita.Quantity = model.Actual;
                // LastUpdated changes even when the count equals the old quantity.
                itemKita.LastUpdated = DateTime.Now;
            }

            // The audit is saved even when no stock row matched. Expected then keeps whatever was
            // bound (0 if not posted), and stock is unchanged.
            GlobalData.OpnameDb.Add(model);

            // SIMPAN AGAR TERSINKRONISASI SECARA PERMANEN KE DATABASE
            GlobalData.SaveDatabase();

            TempData["SuccessMessage"] = "Audit berhasil disimpan dan stok global telah sinkron!";
            return RedirectToAction("Index");
        }
        // ========================================================================
        // EXPORT EXCEL STOCK OPNAME
        // ========================================================================
        [Authorize(Roles = "MasterAdmin,Supervisor,StaffGudang")]
        public IActionResult ExportStockOpnameExcel()
        {
            byte[] excelBytes = GlobalData.GenerateExcelInventoryBlock("StockOpname", "Laporan Riwayat Stock Opname (Audit Gudang)");
            return File(excelBytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Laporan_StockOpname.xlsx");
        }
    }
}
