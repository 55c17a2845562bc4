/*
 * EF Core context over a MySQL database. It builds its options from the static ConnectionString,
 * so that field must be set before the first context is made.
 */
using Microsoft.EntityFrameworkCore;
using JalvoRio.Models;

namespace JalvoRio.Data
{
    public class AppDbContext : DbContext
    {
        // Diisi oleh Program.cs dari konfigurasi (ConnectionStrings:DefaultConnection)
        public static string ConnectionString = "";
        private static ServerVersion serverVersion;

        public DbSet<AppUser> Users { get; set; }
        public DbSet<AppNotification> Notifications { get; set; }
        public DbSet<Stock> Stocks { get; set; }
        public DbSet<OutboundTransaction> OutboundTransactions { get; set; }
        public DbSet<ProcurementRequest> ProcurementRequests { get; set; }
        public DbSet<MtcRequest> MtcRequests { get; set; }
        public DbSet<StockOpname> StockOpnames { get; set; }
        public DbSet<IncomingTransaction> IncomingTransactions { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder options)
        {
            // The server version is detected once, by connecting, on the first configuration, and
            // then reused by every later context.
            serverVersion ??= ServerVersion.AutoDetect(ConnectionString);
            options.UseMySql(ConnectionString, serverVersion);
        }
    }
}
