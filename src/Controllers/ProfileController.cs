/*
 * Lets a signed-in user view their own account and change its password. The record is found in
 * GlobalData.UserDb by login name, and the new password is stored as a PasswordHasher hash.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using JalvoRio.Data;
using JalvoRio.Models;

namespace JalvoRio.Controllers
{
    [Authorize]
    public class ProfileController : Controller
    {
        // 1. MENAMPILKAN HALAMAN PROFIL
        [HttpGet]
        public IActionResult Index()
        {
            string currentUsername = User.Identity.Name;
            var dataStaff = GlobalData.UserDb.FirstOrDefault(u => u.Username == currentUsername);

            // A login name with no matching account record returns 404.
            if (dataStaff == null)
            {
                return NotFound();
            }

            return View(dataStaff);
        }

        // 2. LOGIKA UBAH KATA SANDI
        [HttpPost]
        public IActionResult ChangePassword(string oldPassword, string newPassword, string confirmPassword)
        {
            string currentUsername = User.Identity.Name;
            var user = GlobalData.UserDb.FirstOrDefault(u => u.Username == currentUsername);

            if (user == null)
            {
                TempData["ErrorMessage"] = "Data pengguna tidak ditemukan.";
                return RedirectToAction("Index");
            }

            // Checks run in order and stop at the first failure, each redirecting with a single
            // message. Only PasswordVerificationResult.Failed is refused, so SuccessRehashNeeded
            // also counts as a match.
            if (oldPassword == null || new PasswordHasher<AppUser>().VerifyHashedPassword(user, user.Password, oldPassword) == PasswordVerificationResult.Failed)
            {
                TempData["ErrorMessage"] = "Password lama tidak sesuai.";
                return RedirectToAction("Index");
            }

            if (string.IsNullOrEmpty(newPassword))
            {
                TempData["ErrorMessage"] = "Password baru tidak boleh kosong.";
                return RedirectToAction("Index");
            }

            // The two new values must be exactly equal, including letter case.
            if (newPassword != confirmPassword)
            {
                TempData["ErrorMessage"] = "Konfirmasi password baru tidak cocok.";
                return RedirectToAction("Index");
            }

            // Simpan hash kata sandi dari kolom input baru ke database
            user.Password = new PasswordHasher<AppUser>().HashPassword(user, newPassword);
            // The hash carries a new random salt, so the same password gives a different stored
            // string each time.
            GlobalData.SaveDatabase();

            TempData["SuccessMessage"] = "Password berhasil diperbarui!";
            return RedirectToAction("Index");
        }
    }
}
