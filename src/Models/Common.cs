/*
 * Declares the shapes shared by the controllers: accounts, stock rows, outbound transactions, the
 * two request kinds, audit records and notifications. It also holds the enums that drive approval
 * and purchase progress.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace JalvoRio.Models
{
    // ENUM
    public enum UserRole { MasterAdmin, Supervisor, StaffGudang, CPAN }
    /// <summary>
    /// RequestStatus holds the approval decision: Pending on create, then Approved or Rejected from
    /// ApproveRequest. A request carries it alongside the separate ProcurementStatus.
    /// </summary>
    public enum RequestStatus { Pending, Approved, Rejected, Selesai, Diretur }
    /// <summary>
    /// Values follow declaration order, BelumDibeli 0 through Selesai 4; reordering members changes
    /// their numbers.
    /// </summary>
    public enum ProcurementStatus { BelumDibeli, SedangDibeli, BarangDatang, Diretur, Selesai }

    public class AppUser
    {
        public int Id { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// Holds the PasswordHasher output written by the user and profile controllers, not the
        /// typed password.
        /// </summary>
        public string Password { get; set; }
        public UserRole Role { get; set; }
    }

    public class Stock
    {
        public int Id { get; set; }
        public string SKU { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public int Quantity { get; set; }
        public string Unit { get; set; }
        public string Location { get; set; }
        /// <summary>
        /// MasukkanKeStok writes and matches MTC or PROCUREMENT here; the outbound and opname
        /// lookups ignore it.
        /// </summary>
        public string Group { get; set; }
        public DateTime LastUpdated { get; set; }
    }

    public class OutboundTransaction
    {
        public int Id { get; set; }
        public string SKU { get; set; }
        public string ItemName { get; set; }
        public string Category { get; set; }
        public int Quantity { get; set; }
        public string Unit { get; set; }
        public DateTime TransDate { get; set; }
        /// <summary>
        /// A display label such as Staff Gudang, not a UserRole value.
        /// </summary>
        public string UserRole { get; set; }
    }

    // Satu siklus request untuk dua grup stok: PROCUREMENT dan MTC
    public abstract class PurchaseRequest
    {
        public int Id { get; set; }
        public string BatchNo { get; set; }
        public string RequestorName { get; set; }
        public string ItemName { get; set; }
        public string SKU { get; set; }
        public string Category { get; set; }
        public int Quantity { get; set; }
        public string RequestUnit { get; set; }
        public string RequestLocation { get; set; }
        public RequestStatus Status { get; set; }
        public ProcurementStatus StatusProses { get; set; }
        public string AlasanRetur { get; set; }
        public string ImagePath { get; set; }
        /// <summary>
        /// Set to local time whenever an instance is constructed, including by model binding, so a
        /// new request gets its submission time unless the form supplies one.
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.Now;
    }

    public class ProcurementRequest : PurchaseRequest { }

    public class MtcRequest : PurchaseRequest { }

    public class StockOpname
    {
        public int Id { get; set; }
        public string SKU { get; set; }
        public string Location { get; set; }
        public int Expected { get; set; }
        public int Actual { get; set; }
        public DateTime TransDate { get; set; }
    }

    public class AppNotification
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public string Message { get; set; }
        public bool IsRead { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class IncomingTransaction
    {
        public int Id { get; set; }
    }
}
