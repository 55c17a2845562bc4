/*
 * Signs users in with a cookie. The POST looks the name up in GlobalData.UserDb, which must
 * already be loaded, and checks the password against the stored hash with Identity's
 * PasswordHasher. On success it issues a cookie whose claims hold the name and role, then
 * redirects to the Procurement index.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using JalvoRio.Data;
using JalvoRio.Models;

namespace JalvoRio.Controllers
{
    public class AccountController : Controller
    {
        [HttpGet]
        public IActionResult Login()
        {
            return View();
        }

        [HttpPost]
        public async Task<IActionResult> Login(string username, string password)
        {
            var user = GlobalData.UserDb.FirstOrDefault(u => u.Username == username);
            // An unknown name and a wrong password end in the same message and view. Only Failed
            // is refused, so a result asking for a rehash still signs the user in.
            if (user == null || new PasswordHasher<AppUser>().VerifyHashedPassword(user, user.Password, password ?? "") == PasswordVerificationResult.Failed)
            {
                ViewBag.Error = "Username atau password salah!";
                return View();
            }

            // The role is stored as the enum member's name, e.g. MasterAdmin.
            var claims = new[]
            {
                new Claim(ClaimTypes.Name, user.Username),
                new Claim(ClaimTypes.Role, user.Role.ToString())
            };
            var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
            await HttpContext.SignInAsync(new ClaimsPrincipal(identity));
            return RedirectToAction("Index", "Procurement");
        }
    }
}
