/*
 * Lets the MasterAdmin role list, create and delete accounts in GlobalData.UserDb, with passwords
 * stored as PasswordHasher hashes. It also offers a reset that empties the warehouse tables,
 * restarts their id counters and reloads GlobalData.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using JalvoRio.Data;
using JalvoRio.Models;
using System.Linq;
using System;

namespace JalvoRio.Controllers
{
    [Authorize(Roles = "MasterAdmin")]
    public class UserController : Controller
    {
        public IActionResult Index()
        {
            var users = GlobalData.UserDb;
            return View(users);
        }

        [HttpGet]
        public IActionResult Create()
        {
            return View();
        }

        [HttpPost]
        public IActionResult Create(AppUser model)
        {
            // A duplicate is found by == on Username; when one exists, the form is shown again and
            // nothing is saved.
            var exist = GlobalData.UserDb.FirstOrDefault(u => u.Username == model.Username);
            if (exist != null)
            {
                ModelState.AddModelError("Username", "Username sudah ada!");
                return View(model);
            }

            // A null password is hashed as the empty string, so the account is created with an
            // empty password.
            model.Password = new PasswordHasher<AppUser>().HashPassword(model, model.Password ?? "");
            GlobalData.UserDb.Add(model);
            GlobalData.SaveDatabase();
            return RedirectToAction("Index");
        }

        [HttpPost]
        public IActionResult Delete(int id)
        {
            var user = GlobalData.UserDb.FirstOrDefault(u => u.Id == id);
            // The signed-in admin cannot delete their own account; an unknown id or a self-delete
            // simply redirects.
            if (user != null && user.Username != User.Identity.Name)
            {
                GlobalData.UserDb.Remove(user);
                GlobalData.SaveDatabase();
            }
            return RedirectToAction("Index");
        }

        // ==========================================================
        // RESET SISTEM LENGKAP
        // ==========================================================
        [HttpPost]
        public IActionResult ResetSystem()
        {
            using (var db = new AppDbContext())
            {
                // Six tables are emptied in one SaveChanges; user accounts and notifications are
                // not among them and survive the reset.
                db.Stocks.RemoveRange(db.Stocks);
                db.OutboundTransactions.RemoveRange(db.OutboundTransactions);
                db.ProcurementRequests.RemoveRange(db.ProcurementRequests);
                db.MtcRequests.RemoveRange(db.MtcRequests);
                db.StockOpnames.RemoveRange(db.StockOpnames);
                db.IncomingTransactions.RemoveRange(db.IncomingTransactions);

                db.SaveChanges();

                // AUTO_INCREMENT is MySQL syntax. The counters are reset only after the deletions
                // are saved, so new rows start again at id 1.
                db.Database.ExecuteSqlRaw("ALTER TABLE Stocks AUTO_INCREMENT = 1;");
                db.Database.ExecuteSqlRaw("ALTER TABLE OutboundTransactions AUTO_INCREMENT = 1;");
                db.Database.ExecuteSqlRaw("ALTER TABLE ProcurementRequests AUTO_INCREMENT = 1;");
                db.Database.ExecuteSqlRaw("ALTER TABLE MtcRequests AUTO_INCREMENT = 1;");
                db.Database.ExecuteSqlRaw("ALTER TABLE StockOpnames AUTO_INCREMENT = 1;");
                db.Database.ExecuteSqlRaw("ALTER TABLE IncomingTransactions AUTO_INCREMENT = 1;");
            }
            // Runs after the context is disposed, once all database work in the block has
            // finished.
            GlobalData.LoadDatabase();

            TempData["Message"] = "Seluruh data gudang telah dihapus total dan ID telah direset.";

            return RedirectToAction("Index");
        }
    }
}
