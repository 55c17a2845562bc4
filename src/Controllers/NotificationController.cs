/*
 * Returns the signed-in user's latest notifications as JSON and marks one notification read. Each
 * request uses its own AppDbContext. The rows come from the approval and progress actions of the
 * two procurement controllers.
 */
using Microsoft.AspNetCore.Mvc;
using JalvoRio.Data;
using JalvoRio.Models;

namespace JalvoRio.Controllers
{
    public class NotificationController : Controller
    {
        [HttpGet]
        public IActionResult GetHistory()
        {
            // With no login name the query looks for rows stored under 'Guest'.
            string currentUser = User.Identity?.Name ?? "Guest";

            using (var db = new AppDbContext())
            {
                var notifikasi = db.Notifications
                    .Where(n => n.Username == currentUser)
                    // Urutkan langsung di SQL menurut waktu dibuat (Ticks tidak bisa diterjemahkan ke SQL)
                    .OrderByDescending(n => n.CreatedAt)
                    .Take(10)
                    .Select(n => new {
                        msg = n.Message,
                        time = n.CreatedAt.ToString("HH:mm"),
                        sortKey = n.CreatedAt.Ticks,
                        isRead = n.IsRead
                    })
                    .ToList();

                // At most ten rows reach this point. They are re-sorted in memory by tick count,
                // newest first.
                var result = notifikasi.Take(12).OrderByDescending(n => n.sortKey).ToList();

                return Json(new
                {
                    success = true,
                    data = result
                });
            }
        }

        [HttpPost]
        public IActionResult MarkAsRead(int id)
        {
            using (var db = new AppDbContext())
            {
                var notif = db.Notifications.Find(id);
                if (notif != null)
                {
                    notif.IsRead = true;
                    db.SaveChanges();
                }
                return Ok();
            }
        }
    }
}
