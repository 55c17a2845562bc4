using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace JalvoRio.Models
{
    // ENUM
    public enum UserRole { MasterAdmin, Supervisor, StaffGudang, CPAN }
    public enum RequestStatus { Pending, Approved, Rejected, Selesai, Diretur }
    public enum ProcurementStatus { BelumDibeli, SedangDibeli, BarangDatang, Diretur, Selesai }
}
