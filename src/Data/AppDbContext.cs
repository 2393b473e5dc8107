using System.IO;
using Microsoft.EntityFrameworkCore;
using TorriBex.Models;
using TorriBex.Services;

namespace TorriBex.Data;

/// <summary>
/// The program's SQLite database, kept at StorageManager.GetDatabasePath(). The schema is made by
/// Database.EnsureCreated() at start-up.
/// </summary>
public class AppDbContext : DbContext
{
    public DbSet<User> Users => Set<User>();
    public DbSet<Patient> Patients => Set<Patient>();
    public DbSet<Appointment> Appointments => Set<Appointment>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        string dbPath = StorageManager.GetDatabasePath();
        // SQLite creates the file but not its folder.
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
        optionsBuilder.UseSqlite($"Data Source={dbPath}");
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // PatientService turns a violation of this index into DUPLICATE_ID.
        modelBuilder.Entity<Patient>().HasIndex(p => p.PatientIdNumber).IsUnique();
    }
}
