/*
 * Writes notifications for a new user straight into the database. It then checks that GetHistory
 * returns that user's newest ten and that MarkAsRead sets one row's flag.
 */
using System.Text.Json;
using JalvoRio.Data;
using JalvoRio.Models;
using Xunit;

namespace JalvoRio.Tests
{
    public class NotificationTests : AppTest
    {
        public NotificationTests(AppFactory factory) : base(factory) { }

        [Fact]
        public async Task GetHistoryGivesTheNewestTenOfTheUserAndMarkAsReadMarksOne()
        {
            var (cpan, name) = await NewUser();
            var start = new DateTime(2026, 1, 1, 8, 0, 0);
            using (var db = new AppDbContext())
            {
                for (int i = 0; i < 12; i++)
                {
                    // The minute is i*7%12, so for i = 0..11 the times are
                    // 0,7,2,9,4,11,6,1,8,3,10,5 minutes past eight, and insertion order differs
                    // from time order.
                    db.Notifications.Add(new AppNotification { Username = name, Message = "pesan " + i, CreatedAt = start.AddMinutes(i * 7 % 12) });
                }
                db.Notifications.Add(new AppNotification { Username = "orang lain", Message = "bukan untukmu", CreatedAt = start.AddDays(1) });
                db.SaveChanges();
            }

            using var json = JsonDocument.Parse(await cpan.GetStringAsync("/Notification/GetHistory"));
            var data = json.RootElement.GetProperty("data").EnumerateArray().ToList();
            // Newest first gives i = 5, 10, 3, 8, 1, 6, 11, 4, 9, 2; i = 7 and i = 0 fall outside
            // the ten.
            var expected = Enumerable.Range(0, 12).OrderByDescending(i => i * 7 % 12).Take(10).Select(i => "pesan " + i);
            Assert.Equal(expected, data.Select(n => n.GetProperty("msg").GetString()));
            Assert.Equal("08:11", data[0].GetProperty("time").GetString());
            Assert.False(data[0].GetProperty("isRead").GetBoolean());

            using var check = new AppDbContext();
            var one = check.Notifications.First(n => n.Username == name);
            await Post(cpan, $"/Notification/MarkAsRead?id={one.Id}");
            // Reload is needed because this context's copy does not see the controller's change.
            check.Entry(one).Reload();
            Assert.True(one.IsRead);
        }
    }
}
