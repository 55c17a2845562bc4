/*
 * Drives both request controllers through HTTP and checks results in two places: GlobalData's
 * lists, which the in-process app shares with the tests, and the database, through fresh contexts.
 * Create returns the very object the controller put in its list, so later assertions see the
 * controllers' changes on it without fetching again. Unique SKUs and names keep rows left by other
 * tests from matching.
 */
using System.Net;
using JalvoRio.Data;
using JalvoRio.Models;
using Xunit;

namespace JalvoRio.Tests
{
    // ProcurementController and MtcProcurementController: each case runs once for each of the two
    public class RequestTests : AppTest
    {
        public RequestTests(AppFactory factory) : base(factory) { }

        /// <summary>
        /// Each theory gets one run per name, which is also the route prefix.
        /// </summary>
        public static TheoryData<string> Controllers => new() { "Procurement", "MtcProcurement" };

        /// <summary>
        /// Both lists are copied as PurchaseRequest so the cases need not know which type they
        /// hold. The copy is a snapshot, so later additions do not show in it.
        /// </summary>
        private static List<PurchaseRequest> Requests(string controller)
        {
            return controller == "Procurement"
                ? GlobalData.ProcurementDbRequests.Cast<PurchaseRequest>().ToList()
                : GlobalData.MtcDbRequests.Cast<PurchaseRequest>().ToList();
        }

        /// <summary>
        /// The form carries a unique SKU, quantity 4 and a fixed unit and location. The SKU lets
        /// Single pick out the new request even though other tests add to the same lists.
        /// </summary>
        private static async Task<PurchaseRequest> Create(HttpClient client, string controller, string batch, byte[] image = null, params (string Key, string Value)[] extra)
        {
            var sku = Unique("SKU-");
            var form = new MultipartFormDataContent
            {
                { new StringContent(batch), "BatchNo" },
                { new StringContent("Barang " + sku), "ItemName" }, { new StringContent(sku), "SKU" },
                { new StringContent("4"), "Quantity" }, { new StringContent("pcs"), "RequestUnit" },
                { new StringContent("Rak A"), "RequestLocation" }
            };
            foreach (var (key, value) in extra)
            {
                form.Add(new StringContent(value), key);
            }
            if (image != null)
            {
                form.Add(new ByteArrayContent(image), "fileUpload", "foto.png");
            }
            // A redirect is the sign of success; a refused form fails this assertion before the
            // lookup.
            Assert.Equal(HttpStatusCode.Redirect, (await client.PostAsync($"/{controller}/Create", form)).StatusCode);
            return Requests(controller).Single(r => r.SKU == sku);
        }

        /// <summary>
        /// Notifications are not kept in GlobalData, so they are read from the database.
        /// </summary>
        private static List<AppNotification> Notifications(string username)
        {
            using var db = new AppDbContext();
            return db.Notifications.Where(n => n.Username == username).ToList();
        }

        [Theory, MemberData(nameof(Controllers))]
        public async Task CreateSavesAPendingRequestOfTheSignedInUserAndServesItsImageButNoOtherFile(string controller)
        {
            var (cpan, name) = await NewUser();
            var image = new byte[] { 137, 80, 78, 71, 1, 2, 3 };
            var withImage = await Create(cpan, controller, "B1", image);
            // The extra fields try to set another requestor and a status from the form. The
            // assertions on Status and, after the reload, on RequestorName check that neither is
            // taken.
            var withoutImage = await Create(cpan, controller, "B1", null, ("RequestorName", "admin"), ("Status", "Approved"));

            // Ids come from the database on save and are written into the listed objects, so the
            // later request has a larger Id.
            Assert.True(withImage.Id > 0 && withoutImage.Id > withImage.Id);
            Assert.Equal((RequestStatus.Pending, RequestStatus.Pending), (withImage.Status, withoutImage.Status));
            Assert.StartsWith("/uploads/foto_", withImage.ImagePath);
            Assert.Null(withoutImage.ImagePath);
            // The upload is served from the web root and must come back byte for byte.
            Assert.Equal(image, await cpan.GetByteArrayAsync(withImage.ImagePath));
            Assert.Contains(withoutImage.ItemName, await cpan.GetStringAsync($"/{controller}/Create"));

            var sku = Unique("HTML-");
            // An HTML file is turned away: the response redirects to the Create form, the next GET
            // shows the error, and no request with its SKU is stored.
            var htmlFile = new MultipartFormDataContent { { new StringContent(sku), "SKU" }, { new ByteArrayContent("<p>catatan</p>"u8.ToArray()), "fileUpload", "catatan.html" } };
            Assert.Equal($"/{controller}/Create", (await cpan.PostAsync($"/{controller}/Create", htmlFile)).Headers.Location?.OriginalString);
            Assert.Contains("File harus berupa gambar", await cpan.GetStringAsync($"/{controller}/Create"));
            Assert.DoesNotContain(Requests(controller), r => r.SKU == sku);

            // Reloading reads the saved row, showing that the requestor stored in the database is
            // the signed-in user, not the form's value.
            GlobalData.LoadDatabase();
            Assert.Equal(name, Requests(controller).Single(r => r.Id == withoutImage.Id).RequestorName);
        }

        [Theory, MemberData(nameof(Controllers))]
        public async Task IndexShowsOwnRequestsToCpanAndTheQueueOrABatchToAdmin(string controller)
        {
            // Two users share one batch, and the admin approves only the first user's request.
            var (alice, aliceName) = await NewUser();
            var (_, bobName) = await NewUser();
            var batch = Unique("B");
            var mine = await Create(alice, controller, batch);
            var other = await Create(await SignIn(bobName, "rahasia"), controller, batch);
            var admin = await SignIn();
            await admin.GetAsync($"/{controller}/ApproveRequest?id={mine.Id}&approve=true");

            // A CPAN user sees only their own requests.
            var own = await alice.GetStringAsync($"/{controller}");
            Assert.Contains("Riwayat Request Saya", own);
            Assert.Contains($"{aliceName} (", own);
            Assert.Contains(mine.SKU, own);
            Assert.DoesNotContain(other.SKU, own);

            // The admin's default page is the queue: the second user's pending request is listed,
            // the approved one is not.
            var queue = await admin.GetStringAsync($"/{controller}");
            Assert.Contains("Antrean Belum Diproses", queue);
            Assert.Contains("admin (Master Admin)", queue);
            Assert.Contains(other.SKU, queue);
            Assert.DoesNotContain(mine.SKU, queue);

            // Filtering by batch lists both requests whatever their status.
            var inBatch = await admin.GetStringAsync($"/{controller}?batch={batch}");
            Assert.Contains(mine.SKU, inBatch);
            Assert.Contains(other.SKU, inBatch);
        }

        [Theory, MemberData(nameof(Controllers))]
        public async Task ApproveAndRejectSetTheStatusAndNotifyTheRequestor(string controller)
        {
            var (cpan, name) = await NewUser();
            var approved = await Create(cpan, controller, "B1");
            var rejected = await Create(cpan, controller, "B1");
            var admin = await SignIn();

            await admin.GetAsync($"/{controller}/ApproveRequest?id={approved.Id}&approve=true");
            await admin.GetAsync($"/{controller}/ApproveRequest?id={rejected.Id}&approve=false");

            // Approval also moves the process to SedangDibeli, while rejection leaves BelumDibeli.
            Assert.Equal((RequestStatus.Approved, ProcurementStatus.SedangDibeli), (approved.Status, approved.StatusProses));
            Assert.Equal((RequestStatus.Rejected, ProcurementStatus.BelumDibeli), (rejected.Status, rejected.StatusProses));
            var messages = Notifications(name).Select(n => n.Message).ToList();
            Assert.Contains(messages, m => m.Contains(approved.ItemName) && m.EndsWith("telah Disetujui."));
            Assert.Contains(messages, m => m.Contains(rejected.ItemName) && m.EndsWith("telah Ditolak."));
        }

        [Theory, MemberData(nameof(Controllers))]
        public async Task UpdateStatusChangesProgressAndNotifies(string controller)
        {
            var (cpan, name) = await NewUser();
            var request = await Create(cpan, controller, "B1");

            // The status is posted as the enum member's name.
            await Post(await SignIn(), $"/{controller}/UpdateStatus", ("id", request.Id.ToString()), ("status", "BarangDatang"));

            Assert.Equal(ProcurementStatus.BarangDatang, request.StatusProses);
            // The user is new, so exactly one notification is expected.
            var notification = Assert.Single(Notifications(name));
            Assert.EndsWith($"'{request.ItemName}': Barang Sudah Tiba di Warehouse.", notification.Message);
        }

        [Theory, MemberData(nameof(Controllers))]
        public async Task MasukkanKeStokAddsTheQuantityOfAnApprovedRequestOnceToTheStockOfItsGroup(string controller)
        {
            var (cpan, _) = await NewUser();
            var first = await Create(cpan, controller, "B1");
            var admin = await SignIn();

            // Before approval the call adds no stock row.
            await admin.GetAsync($"/{controller}/MasukkanKeStok?id={first.Id}");
            Assert.DoesNotContain(GlobalData.StockDb, s => s.SKU == first.SKU);
            await admin.GetAsync($"/{controller}/ApproveRequest?id={first.Id}&approve=true");
            await admin.GetAsync($"/{controller}/MasukkanKeStok?id={first.Id}");
            var stock = GlobalData.StockDb.Single(s => s.SKU == first.SKU);
            // The new stock row takes the request's quantity of 4 and a group that depends on the
            // controller.
            Assert.Equal((4, controller == "Procurement" ? "PROCUREMENT" : "MTC"), (stock.Quantity, stock.Group));
            Assert.Equal(ProcurementStatus.Selesai, first.StatusProses);

            // A second call must not add again: the quantity stays 4 in memory and in the
            // database.
            await admin.GetAsync($"/{controller}/MasukkanKeStok?id={first.Id}");
            Assert.Equal(4, GlobalData.StockDb.Single(s => s.SKU == first.SKU).Quantity);
            using var db = new AppDbContext();
            Assert.Equal(4, db.Stocks.Single(s => s.SKU == first.SKU).Quantity);
        }

        [Theory, MemberData(nameof(Controllers))]
        public async Task ReturBarangMarksTheRequestReturnedWithItsReason(string controller)
        {
            var (cpan, _) = await NewUser();
            var request = await Create(cpan, controller, "B1");

            await Post(await SignIn(), $"/{controller}/ReturBarang", ("id", request.Id.ToString()), ("alasanRetur", "Barang cacat"));

            Assert.Equal((ProcurementStatus.Diretur, "Barang cacat"), (request.StatusProses, request.AlasanRetur));
            // The reason also shows on the requestor's index page.
            Assert.Contains("Barang cacat", await cpan.GetStringAsync($"/{controller}"));
        }

        [Theory, MemberData(nameof(Controllers))]
        public async Task CpanIsRefusedTheAdminActionsAndAnUnknownIdChangesNothing(string controller)
        {
            var (cpan, name) = await NewUser();
            var request = await Create(cpan, controller, "B1");
            var id = request.Id.ToString();

            // Each admin action answers 403 for a CPAN user, through the access-denied handler in
            // Program.cs, and the request stays untouched.
            Assert.Equal(HttpStatusCode.Forbidden, (await cpan.GetAsync($"/{controller}/ApproveRequest?id={id}&approve=true")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await Post(cpan, $"/{controller}/UpdateStatus", ("id", id), ("status", "Selesai"))).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await cpan.GetAsync($"/{controller}/MasukkanKeStok?id={id}")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await Post(cpan, $"/{controller}/ReturBarang", ("id", id), ("alasanRetur", "x"))).StatusCode);
            Assert.Equal((RequestStatus.Pending, ProcurementStatus.BelumDibeli, null), (request.Status, request.StatusProses, request.AlasanRetur));

            var before = Requests(controller).Select(r => (r.Id, r.Status)).ToList();
            // An Id with no request still redirects, and leaves statuses, stock and notifications
            // unchanged.
            var response = await (await SignIn()).GetAsync($"/{controller}/ApproveRequest?id=999999&approve=true");
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Equal(before, Requests(controller).Select(r => (r.Id, r.Status)).ToList());
            Assert.DoesNotContain(GlobalData.StockDb, s => s.SKU == request.SKU);
            Assert.Empty(Notifications(name));
        }
    }
}
