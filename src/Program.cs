/*
 * Sets up MVC, session and cookie sign-in, then prepares the data before serving. The connection
 * string is handed to AppDbContext, the schema is created if absent, GlobalData is loaded, and an
 * admin account is seeded when the user list is empty.
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Identity;
using JalvoRio.Data;
using JalvoRio.Models;

// Controller menyimpan gambar upload ke <folder kerja>/wwwroot/uploads: folder itu juga yang dilayani
var webRoot = Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot")).FullName;
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, WebRootPath = webRoot });

builder.Services.AddControllersWithViews();
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession();
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options =>
    {
        options.LoginPath = "/Account/Login";
        // A signed-in user lacking the role gets a plain 403 instead of a redirect.
        options.Events.OnRedirectToAccessDenied = context =>
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return Task.CompletedTask;
        };
    });

var app = builder.Build();

AppDbContext.ConnectionString = app.Configuration.GetConnectionString("DefaultConnection");
using (var db = new AppDbContext())
{
    // EnsureCreated only builds the schema when the database is missing.
    db.Database.EnsureCreated();
}
GlobalData.LoadDatabase();
if (GlobalData.UserDb.Count == 0)
{
    GlobalData.UserDb.Add(new AppUser { Username = "admin", Password = new PasswordHasher<AppUser>().HashPassword(null, "admin123"), Role = UserRole.MasterAdmin });
    GlobalData.SaveDatabase();
}

app.UseStaticFiles();
app.UseRouting();
app.UseSession();
// Authentication must run before authorization so role checks see the cookie's user.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllerRoute("default", "{controller=Procurement}/{action=Index}/{id?}");

app.Run();
