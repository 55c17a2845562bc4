/*
 * Records goods leaving the warehouse. A posted transaction is checked against the stock row with
 * the same SKU and unit, subtracted from it and appended to GlobalData.OutboundDb. Deleting a
 * transaction adds its quantity back. Each change ends in one GlobalData.SaveDatabase call.
 * Listing needs a login; creating and deleting need a warehouse role.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using JalvoRio.Data;
using JalvoRio.Models;
using System.Linq;

namespace JalvoRio.Controllers
{
    [Authorize]
    public class OutboundController : Controller
    {
        public IActionResult Index()
        {
            var transactions = GlobalData.OutboundDb.OrderByDescending(o => o.Id).ToList();
            return View(transactions);
        }

        [Authorize(Roles = "MasterAdmin,Supervisor,StaffGudang")]
        public IActionResult Create()
        {
            ViewBag.StockDb = GlobalData.StockDb;
            return View(new OutboundTransaction { TransDate = DateTime.Now });
        }

        // ========================================================================
        // PERMINTAAN KELUAR BARANG
        // ========================================================================
        [HttpPost]
        [Authorize(Roles = "MasterAdmin,Supervisor,StaffGudang")]
        public IActionResult Create(OutboundTransaction model)
        {
            var stockDb = GlobalData.StockDb;
            var outDb = GlobalData.OutboundDb;

            // Pencarian stok disaring dengan SKU dan Unit.
            // Ini mencegah unit berbeda menindih data stok yang sama.
            var existing = stockDb.FirstOrDefault(s => s.SKU == model.SKU && s.Unit == model.Unit);

            // Group and location are not compared, so when several rows share SKU and unit the
            // first one found is charged, whether it is an MTC or a PROCUREMENT row.
            if (existing != null)
            {
                // Zero and negative amounts stop here; a negative one would pass the stock check
                // below and raise stock.
                if (model.Quantity <= 0)
                {
                    ModelState.AddModelError("Quantity", "Jumlah harus lebih dari 0!");
                }
                else if (existing.Quantity >= model.Quantity)
                {
                    // With 15 in stock, taking 4 leaves 11, and taking 15 leaves 0 because the
                    // check uses >=.
                    existing.Quantity -= model.Quantity;
                    existing.LastUpdated = DateTime.Now;

                    // Name and category come from the stock row only when the form left them null.
                    model.ItemName = model.ItemName ?? existing.Name;
                    model.Category = model.Category ?? existing.Category;
                    // The new Id is the largest existing Id plus one: ids 3 and 7 give 8, and an
                    // empty list gives 1.
                    model.Id = outDb.Count > 0 ? outDb.Max(o => o.Id) + 1 : 1;
                    model.TransDate = DateTime.Now;
                    model.UserRole = User.IsInRole("MasterAdmin") ? "Master Admin" : (User.IsInRole("Supervisor") ? "Supervisor" : "Staff Gudang");

                    outDb.Add(model);
                    GlobalData.SaveDatabase();
                    TempData["Message"] = $"Berhasil mengeluarkan {model.ItemName} dari SKU: {model.SKU}!";

                    return RedirectToAction("Index");
                }
                else
                {
                    ModelState.AddModelError("Quantity", $"Stok tidak cukup! Tersedia: {existing.Quantity} {existing.Unit}");
                }
            }
            else
            {
                // Berikan pesan error yang lebih spesifik jika item dengan SKU tersebut tidak ada di database
                ModelState.AddModelError("SKU", "Item dengan SKU dan Unit tersebut tidak ditemukan di database Stok!");
            }

            ViewBag.StockDb = stockDb;
            return View(model);
        }

        // ========================================================================
        // HAPUS RIWAYAT KELUAR BARANG
        // ========================================================================
        [Authorize(Roles = "MasterAdmin,Supervisor,StaffGudang")]
        public IActionResult Delete(int id)
        {
            // Reverses a transaction by adding its quantity to the first stock row with the same
            // SKU and unit, then removes the record. If that row no longer exists, the record is
            // still removed and the quantity is not restored anywhere. An unknown id redirects
            // with no message.
            var db = GlobalData.OutboundDb;
            var trx = db.FirstOrDefault(o => o.Id == id);

            if (trx != null)
            {
                // Pencarian stok yang sama persis dengan Create
                var stock = GlobalData.StockDb.FirstOrDefault(s => s.SKU == trx.SKU && s.Unit == trx.Unit);

                if (stock != null)
                {
                    stock.Quantity += trx.Quantity;
                    stock.LastUpdated = DateTime.Now;
                }

                db.Remove(trx);
                GlobalData.SaveDatabase();
                TempData["Message"] = $"Transaksi #{id} dihapus dan stok {trx.ItemName} dikembalikan!";
            }

            return RedirectToAction("Index");
        }
    }
}
