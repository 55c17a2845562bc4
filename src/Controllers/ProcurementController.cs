/*
 * Runs the general procurement request cycle over GlobalData.ProcurementDbRequests and the
 * PROCUREMENT stock group. Requesters submit items with an optional image, and warehouse roles
 * approve or reject them, report purchase progress, record returns and finally add the bought
 * quantity to stock. Each action changes the shared request object and then calls
 * GlobalData.SaveDatabase. Approval and progress changes also add an AppNotification for the
 * requester through a separate AppDbContext. Index and both Create overloads need only a login;
 * the other four actions need MasterAdmin, Supervisor or StaffGudang.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using JalvoRio.Data;
using Microsoft.EntityFrameworkCore;
using JalvoRio.Models;

namespace JalvoRio.Controllers
{
    [Authorize]
    public class ProcurementController : Controller
    {
        /// <summary>
        /// Three views come from one action. Staff with a batch value see that batch in any status,
        /// and staff without one see the Pending queue. Any other user sees only their own
        /// requests, matched by exact login name. All are ordered newest Id first.
        /// </summary>
        public IActionResult Index(string batch)
        {
            string currentUsername = User.Identity?.Name ?? "";
            var userProfile = HttpContext.Session.GetString("UserProfile") ?? "";

            if (User.IsInRole("MasterAdmin") || User.IsInRole("Supervisor") || User.IsInRole("StaffGudang"))
            {
                // The label takes the first matching role in the order MasterAdmin, Supervisor,
                // StaffGudang; 'sari' holding only StaffGudang gets 'sari (Staff Gudang)'.
                userProfile = $"{User.Identity?.Name} ({(User.IsInRole("MasterAdmin") ? "Master Admin" : (User.IsInRole("Supervisor") ? "Supervisor" : "Staff Gudang"))})";
            }
            else
            {
                // Every login without the three staff roles, including one with no role, gets this
                // label.
                userProfile = $"{User.Identity?.Name} (CPAN / Engineering)";
            }
            ViewBag.UserProfile = userProfile;

            var dbRequests = GlobalData.ProcurementDbRequests;

            IEnumerable<ProcurementRequest> resultList;

            bool isAdmin = User.IsInRole("MasterAdmin") || User.IsInRole("Supervisor") || User.IsInRole("StaffGudang");

            if (isAdmin)
            {
                // An empty batch string counts as absent; on the batch branch Currentbatch stays
                // unset.
                if (!string.IsNullOrEmpty(batch))
                {
                    resultList = dbRequests.Where(x => x.BatchNo == batch).OrderByDescending(x => x.Id);
                }
                else
                {
                    resultList = dbRequests.Where(p => p.Status == RequestStatus.Pending)
                                           .OrderByDescending(x => x.Id);
                    ViewBag.Currentbatch = "Menampilkan: Antrean Belum Diproses";
                }
            }
            else
            {
                resultList = dbRequests.Where(x => x.RequestorName == currentUsername).OrderByDescending(x => x.Id);
                ViewBag.Currentbatch = "Menampilkan: Riwayat Request Saya";
            }

            return View(resultList.Distinct().ToList());
        }

        // --- ACTION APPROVE ---
        [Authorize(Roles = "MasterAdmin,Supervisor,StaffGudang")]
        public IActionResult ApproveRequest(int id, bool approve)
        {
            // An unknown id changes nothing and still redirects. Approval also sets progress to
            // SedangDibeli, while rejection leaves progress as it was. With no HttpPost attribute
            // the action answers GET links too.
            var dbRequests = GlobalData.ProcurementDbRequests;

            // Menggunakan FirstOrDefault() untuk Entity Framework
            var req = dbRequests.FirstOrDefault(x => x.Id == id);

            if (req != null)
            {
                req.Status = approve ? RequestStatus.Approved : RequestStatus.Rejected;

                if (approve)
                {
                    req.StatusProses = ProcurementStatus.SedangDibeli;
                }

                // Simpan perubahan ke database
                GlobalData.SaveDatabase();

                // The notification is saved only after SaveDatabase returns, in a separate
                // context, so an exception there skips it, and a failure here comes after the
                // status call has already run.
                using (var db = new AppDbContext())
                {
                    string statusTeks = approve ? "Disetujui" : "Ditolak";
                    // The item name is not quoted here: 'Kabel' rejected gives Status Request
                    // Kabel telah Ditolak.
                    db.Notifications.Add(new AppNotification
                    {
                        Username = req.RequestorName,
                        Message = $"Status Request {req.ItemName} telah {statusTeks}.",
                        IsRead = false,
                        CreatedAt = DateTime.Now
                    });

                    db.SaveChanges();
                }
            }
            return RedirectToAction("Index");
        }

        // --- ACTION UPDATE STATUS (KABAR UPDATE PROSES) ---
        [HttpPost]
        [Authorize(Roles = "MasterAdmin,Supervisor,StaffGudang")]
        public IActionResult UpdateStatus(int id, ProcurementStatus status)
        {
            // Any posted progress value is stored as is, whatever the current progress or approval
            // status; the switch's default arm only applies to integers outside the five declared
            // members.
            var dbRequests = GlobalData.ProcurementDbRequests;
            var req = dbRequests.FirstOrDefault(x => x.Id == id);

            if (req != null)
            {
                req.StatusProses = status;

                // Simpan perubahan ke database
                GlobalData.SaveDatabase();

                using (var db = new AppDbContext())
                {
                    string teksBahasa = status switch
                    {
                        ProcurementStatus.BelumDibeli => "Barang Belum Dibeli / Masih Pending",
                        ProcurementStatus.SedangDibeli => "Barang Sedang Dibeli di Toko",
                        ProcurementStatus.BarangDatang => "Barang Sudah Tiba di Warehouse",
                        ProcurementStatus.Diretur => "Barang Cacat. Proses Retur ke Toko Asli",
                        ProcurementStatus.Selesai => "Barang Berhasil Masuk Stok",
                        _ => "Diperbarui"
                    };

                    // Selesai for 'Kabel' yields 'Update Procurement', a line break, then Progress
                    // Pengadaan 'Kabel': Barang Berhasil Masuk Stok.
                    db.Notifications.Add(new AppNotification
                    {
                        Username = req.RequestorName,
                        Message = $"Update Procurement\nProgress Pengadaan '{req.ItemName}': {teksBahasa}.",
                        IsRead = false,
                        CreatedAt = DateTime.Now
                    });

                    db.SaveChanges();
                }
            }
            return RedirectToAction("Index");
        }

        [Authorize(Roles = "MasterAdmin,Supervisor,StaffGudang")]
        public IActionResult MasukkanKeStok(int id)
        {
            // Adds an approved request's quantity once. The guard needs Approved and progress not
            // yet Selesai, and progress is set to Selesai before stock is touched, so a repeated
            // call finds the guard false. Pending or rejected ids are skipped silently.
            var dbRequests = GlobalData.ProcurementDbRequests;
            var req = dbRequests.FirstOrDefault(x => x.Id == id);

            if (req != null && req.Status == RequestStatus.Approved && req.StatusProses != ProcurementStatus.Selesai)
            {
                req.StatusProses = ProcurementStatus.Selesai;

                var dbStock = GlobalData.StockDb;
                // Rows match on SKU, unit and the PROCUREMENT group, not location, so an existing
                // row keeps its own location. 20 BOX in stock plus a 6 BOX request gives 26. The
                // same SKU in MTC or another unit gets a separate row.
                var existing = dbStock.FirstOrDefault(s => s.SKU == req.SKU && s.Unit == req.RequestUnit && s.Group == "PROCUREMENT");

                if (existing != null)
                {
                    existing.Quantity += req.Quantity;
                    existing.LastUpdated = DateTime.Now;
                }
                else
                {
                    dbStock.Add(new Stock
                    {
                        SKU = req.SKU,
                        Name = req.ItemName,
                        Category = req.Category,
                        Quantity = req.Quantity,
                        Unit = req.RequestUnit,
                        Location = req.RequestLocation,
                        Group = "PROCUREMENT",
                        LastUpdated = DateTime.Now
                    });
                }

                // One call covers both the progress change and the stock change; nothing is saved
                // when the guard fails.
                GlobalData.SaveDatabase();
            }
            return RedirectToAction("Index");
        }

        [HttpPost]
        [Authorize(Roles = "MasterAdmin,Supervisor,StaffGudang")]
        public IActionResult ReturBarang(int id, string alasanRetur)
        {
            // Stores Diretur and the reason; approval status and stock are untouched and no
            // notification is sent. Because Diretur is not Selesai, MasukkanKeStok can still add
            // this request afterwards.
            var dbRequests = GlobalData.ProcurementDbRequests;
            var req = dbRequests.FirstOrDefault(x => x.Id == id);

            if (req != null)
            {
                req.StatusProses = ProcurementStatus.Diretur;
                req.AlasanRetur = alasanRetur;

                GlobalData.SaveDatabase();
            }
            return RedirectToAction("Index");
        }

        public IActionResult Create()
        {
            // Lists the user's requests whose RequestStatus is not Selesai, newest CreatedDate
            // first, so rejected ones stay listed.
            string currentUser = User.Identity?.Name ?? "";
            ViewBag.MyActiveRequests = GlobalData.ProcurementDbRequests
                .Where(x => x.RequestorName == currentUser && x.Status != RequestStatus.Selesai)
                .OrderByDescending(x => x.CreatedDate)
                .ToList();
            return View(new ProcurementRequest());
        }

        [HttpPost]
        public async Task<IActionResult> Create(ProcurementRequest model, IFormFile fileUpload)
        {
            // The folder path is built from the working directory and created when absent, even if
            // the post carries no file.
            string uploadFolder = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads");
            if (!Directory.Exists(uploadFolder))
            {
                Directory.CreateDirectory(uploadFolder);
            }

            if (fileUpload != null && fileUpload.Length > 0)
            {
                string original = Path.GetFileNameWithoutExtension(fileUpload.FileName);
                string extension = Path.GetExtension(fileUpload.FileName);
                // The check uses the extension alone, lower-cased, so 'Scan.PNG' is accepted. A
                // failing name returns to the form with an error and nothing stored.
                if (!new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" }.Contains(extension.ToLowerInvariant()))
                {
                    TempData["ErrorMessage"] = "File harus berupa gambar (jpg, jpeg, png, gif, bmp, webp).";
                    return RedirectToAction("Create");
                }
                // The tick suffix separates repeated uploads of one name: 'kabel.jpg' becomes
                // 'kabel_<ticks>.jpg'; FileMode.Create below overwrites any same-named file.
                string fileName = $"{original}_{DateTime.Now.Ticks}{extension}";

                string filePath = Path.Combine(uploadFolder, fileName);

                using (var stream = new FileStream(filePath, FileMode.Create))
                {
                    await fileUpload.CopyToAsync(stream);
                }

                model.ImagePath = "/uploads/" + fileName;
            }

            // Requestor, approval status and progress are set after binding, overriding anything
            // posted; all other fields keep the submitted values.
            model.RequestorName = User.Identity?.Name ?? "";
            model.Status = RequestStatus.Pending;
            model.StatusProses = ProcurementStatus.BelumDibeli;

            // Menggunakan Add() Entity Framework
            GlobalData.ProcurementDbRequests.Add(model);
            GlobalData.SaveDatabase();

            return RedirectToAction("Index");
        }
    }
}
