/*
 * Covers the user pages and the profile. Where a case calls LoadDatabase, the checks after it read
 * only what was saved to the database, not what a controller left in memory. CanSignIn counts a
 * redirect from the login POST as a successful sign-in, since a failed one re-renders the form.
 */
using System.Net;
using JalvoRio.Data;
using JalvoRio.Models;
using Xunit;

namespace JalvoRio.Tests
{
    // UserController and ProfileController; LoadDatabase() is what a restart does
    public class UserTests : AppTest
    {
        public UserTests(AppFactory factory) : base(factory) { }

        private async Task<bool> CanSignIn(string username, string password)
        {
            return (await Login(username, password)).Response.StatusCode == HttpStatusCode.Redirect;
        }

        [Fact]
        public async Task IndexListsTheUsersWithTheirActions()
        {
            var (_, name) = await NewUser();
            var page = await (await SignIn()).GetStringAsync("/User");
            // The Id is needed for the delete form's action URL.
            var id = GlobalData.UserDb.Single(u => u.Username == name).Id;
            Assert.Contains(name, page);
            Assert.Contains($"action=\"/User/Delete/{id}\"", page);
            Assert.Contains("href=\"/User/Create\"", page);
            Assert.Contains("action=\"/User/ResetSystem\"", page);
        }

        [Fact]
        public async Task CreatedUserSignsInAfterARestartAndANameIsTakenOnce()
        {
            var (_, name) = await NewUser(UserRole.StaffGudang);
            // After the reload the user still signs in and keeps the StaffGudang role, and the
            // stored password differs from the one typed.
            GlobalData.LoadDatabase();
            Assert.True(await CanSignIn(name, "rahasia"));
            Assert.Equal(UserRole.StaffGudang, GlobalData.UserDb.Single(u => u.Username == name).Role);
            Assert.NotEqual("rahasia", GlobalData.UserDb.Single(u => u.Username == name).Password);

            // Creating the same name again is refused with a message and adds no second row.
            var again = await Post(await SignIn(), "/User/Create", ("Username", name), ("Password", "lain"), ("Role", "CPAN"));
            Assert.Contains("Username sudah ada!", await again.Content.ReadAsStringAsync());
            Assert.Single(GlobalData.UserDb, u => u.Username == name);
        }

        [Fact]
        public async Task DeleteRemovesTheUserForGoodButNeverTheSignedInOne()
        {
            var (_, name) = await NewUser();
            var admin = await SignIn();
            await Post(admin, $"/User/Delete?id={GlobalData.UserDb.Single(u => u.Username == name).Id}");
            // The admin tries to delete its own account while signed in. After the reload the
            // other user is gone and the admin still signs in.
            await Post(admin, $"/User/Delete?id={GlobalData.UserDb.Single(u => u.Username == "admin").Id}");

            GlobalData.LoadDatabase();
            Assert.DoesNotContain(GlobalData.UserDb, u => u.Username == name);
            Assert.False(await CanSignIn(name, "rahasia"));
            Assert.True(await CanSignIn("admin", "admin123"));
        }

        [Fact]
        public async Task ResetSystemEmptiesTheWarehouseDataRestartsIdsAndKeepsUsers()
        {
            var (cpan, name) = await NewUser();
            var admin = await SignIn();
            // One row goes into each list and is saved through GlobalData.
            GlobalData.StockDb.Add(new Stock { SKU = "RESET-1", Unit = "pcs", Quantity = 5, Location = "R1" });
            GlobalData.OutboundDb.Add(new OutboundTransaction { Id = 1, SKU = "RESET-1", Unit = "pcs" });
            GlobalData.ProcurementDbRequests.Add(new ProcurementRequest { SKU = "RESET-1", RequestorName = name });
            GlobalData.MtcDbRequests.Add(new MtcRequest { SKU = "RESET-1", RequestorName = name });
            GlobalData.OpnameDb.Add(new StockOpname { SKU = "RESET-1", Location = "R1" });
            GlobalData.SaveDatabase();
            using (var db = new AppDbContext())
            {
                // Incoming transactions are not in GlobalData, so their row is written through a
                // separate context.
                db.IncomingTransactions.Add(new IncomingTransaction());
                db.SaveChanges();
            }

            await Post(admin, "/User/ResetSystem");

            Assert.Contains("Seluruh data gudang telah dihapus total", await admin.GetStringAsync("/User"));
            // All five lists are emptied in memory.
            Assert.Empty(GlobalData.StockDb.Concat<object>(GlobalData.OutboundDb).Concat(GlobalData.ProcurementDbRequests)
                .Concat(GlobalData.MtcDbRequests).Concat(GlobalData.OpnameDb));
            Assert.DoesNotContain("RESET-1", await admin.GetStringAsync("/StockOpname/Create"));
            using (var db = new AppDbContext())
            {
                // All six tables are empty in the database, including incoming transactions.
                Assert.False(db.Stocks.Any() || db.OutboundTransactions.Any() || db.ProcurementRequests.Any()
                    || db.MtcRequests.Any() || db.StockOpnames.Any() || db.IncomingTransactions.Any());
            }

            // After the reset Ids restart: the first new request, the stock row made from it and
            // the opname record each get Id 1, which lets the test address the request as id=1.
            await Post(cpan, "/Procurement/Create", ("SKU", "RESET-2"));
            await admin.GetAsync("/Procurement/ApproveRequest?id=1&approve=true");
            await admin.GetAsync("/Procurement/MasukkanKeStok?id=1");
            await Post(admin, "/StockOpname/Create", ("SKU", "RESET-2"), ("Location", "X"), ("Actual", "0"));
            Assert.Equal(new[] { 1, 1, 1 }, new[] { GlobalData.ProcurementDbRequests[0].Id, GlobalData.StockDb[0].Id, GlobalData.OpnameDb[0].Id });
            // Users survive the reset: the CPAN user still signs in.
            Assert.True(await CanSignIn(name, "rahasia"));
        }

        [Fact]
        public async Task ProfileShowsTheUserWithoutThePassword()
        {
            var (cpan, name) = await NewUser();
            var page = await cpan.GetStringAsync("/Profile");
            Assert.Contains(name, page);
            Assert.Contains("CPAN", page);
            // The page shows name and role but not the plain password.
            Assert.DoesNotContain("rahasia", page);
        }

        [Fact]
        public async Task ChangePasswordNeedsTheOldOneAndAMatchingConfirmation()
        {
            var (cpan, name) = await NewUser();

            // A wrong old password and a mismatched confirmation each give their own message, and
            // after both the old password still works.
            await Post(cpan, "/Profile/ChangePassword", ("oldPassword", "keliru"), ("newPassword", "baru"), ("confirmPassword", "baru"));
            Assert.Contains("Password lama tidak sesuai.", await cpan.GetStringAsync("/Profile"));
            await Post(cpan, "/Profile/ChangePassword", ("oldPassword", "rahasia"), ("newPassword", "baru"), ("confirmPassword", "beda"));
            Assert.Contains("Konfirmasi password baru tidak cocok.", await cpan.GetStringAsync("/Profile"));
            Assert.True(await CanSignIn(name, "rahasia"));

            // With the right old password and a matching confirmation the change succeeds. After
            // the reload only the new password signs in, and the stored value is not the plain
            // text.
            await Post(cpan, "/Profile/ChangePassword", ("oldPassword", "rahasia"), ("newPassword", "baru"), ("confirmPassword", "baru"));
            Assert.Contains("Password berhasil diperbarui!", await cpan.GetStringAsync("/Profile"));
            GlobalData.LoadDatabase();
            Assert.True(await CanSignIn(name, "baru"));
            Assert.False(await CanSignIn(name, "rahasia"));
            Assert.NotEqual("baru", GlobalData.UserDb.Single(u => u.Username == name).Password);
        }

        [Fact]
        public async Task OnlyTheMasterAdminReachesTheUserPages()
        {
            var (supervisor, _) = await NewUser(UserRole.Supervisor);
            var count = GlobalData.UserDb.Count;

            // A Supervisor gets 403 on every user page and action, and no user is added or
            // removed.
            Assert.Equal(HttpStatusCode.Forbidden, (await supervisor.GetAsync("/User")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await supervisor.GetAsync("/User/Create")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await Post(supervisor, "/User/Create", ("Username", "x"), ("Password", "x"))).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await Post(supervisor, "/User/Delete?id=1")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await Post(supervisor, "/User/ResetSystem")).StatusCode);
            Assert.Equal(count, GlobalData.UserDb.Count);
        }
    }
}
