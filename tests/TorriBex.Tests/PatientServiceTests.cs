/*
 * Runs PatientService against the SQLite database that a parameterless AppDbContext opens, and
 * deletes and recreates that database before every test. Parallel runs are turned off for the
 * whole assembly, so no test's EnsureDeleted can drop the database while another test is using it.
 * Most reads go through a new AppDbContext, so each assertion sees what was stored rather than
 * entities still tracked by _db.
 */
using TorriBex.Data;
using TorriBex.Models;
using TorriBex.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorriBex.Tests;

/// <summary>
/// PatientService over the real AppDbContext and its SQLite file, as the screens use it.
/// </summary>
public class PatientServiceTests
{
    /// <summary>
    /// The context and service built for one test; steps that must read stored data use fresh ones
    /// instead.
    /// </summary>
    private readonly PatientService _service;
    private readonly AppDbContext _db;

    /// <summary>
    /// xUnit builds a new instance for every test, so this reset runs before each one; clearing the
    /// static AppSession user keeps a user set elsewhere from reaching the service.
    /// </summary>
    public PatientServiceTests()
    {
        AppSession.CurrentUser = null;
        using (var setup = new AppDbContext())
        {
            // Deleting and then creating gives an empty schema built from the current model,
            // including the unique index on the identity number.
            setup.Database.EnsureDeleted();
            setup.Database.EnsureCreated();
        }
        _db = new AppDbContext();
        _service = new PatientService(_db);
    }

    private static Patient NewPatient(string idNumber, string name, Guid createdBy = default) =>
        new() { PatientIdNumber = idNumber, PatientName = name, PhoneNumber = "0550", CreatedByUserId = createdBy };

    [Fact]
    public async Task AddedPatientIsFoundByNameAndIdNumber()
    {
        await _service.AddPatientAsync(NewPatient("P-100", "Samir Haddad"));

        // Both searches pass a null user. The hits show that matching ignores case and accepts
        // part of a name or number, as "sam" finds "Samir Haddad".
        var byName = await new PatientService(new AppDbContext()).SearchPatientsAsync("sam", null);
        var byId = await new PatientService(new AppDbContext()).SearchPatientsAsync("p-100", null);

        Assert.Equal("Samir Haddad", Assert.Single(byName).PatientName);
        Assert.Equal("P-100", Assert.Single(byId).PatientIdNumber);
    }

    [Fact]
    public async Task SecondPatientWithSameIdNumberIsRefused()
    {
        await _service.AddPatientAsync(NewPatient("P-200", "First"));

        // The second insert runs on its own context, so the DUPLICATE_ID refusal comes from what
        // is stored, not from _db's tracker.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new PatientService(new AppDbContext()).AddPatientAsync(NewPatient("P-200", "Second")));

        Assert.Equal("DUPLICATE_ID", ex.Message);
        Assert.True(await _service.IsPatientIdNumberTakenAsync("P-200"));
    }

    [Fact]
    public async Task UniqueIndexRefusesDuplicateIdNumber()
    {
        // The same number written past PatientService's own check still meets the database index.
        _db.Patients.Add(NewPatient("P-250", "First"));
        // Both rows go in one SaveChanges, so the DbUpdateException comes from the database index.
        _db.Patients.Add(NewPatient("P-250", "Second"));

        await Assert.ThrowsAsync<Microsoft.EntityFrameworkCore.DbUpdateException>(() => _db.SaveChangesAsync());
    }

    [Fact]
    public async Task UpdatedPatientIsStored()
    {
        var patient = NewPatient("P-300", "Old Name");
        await _service.AddPatientAsync(patient);

        var edited = (await new PatientService(new AppDbContext()).GetPatientByIdAsync(patient.Id, null))!;
        edited.PatientName = "New Name";
        edited.PhoneNumber = "0770";
        // The edited entity was loaded by another context, so this update works on an entity the
        // updating context never tracked.
        await new PatientService(new AppDbContext()).UpdatePatientAsync(edited);

        var reread = await new PatientService(new AppDbContext()).GetPatientByIdAsync(patient.Id, null);
        Assert.Equal("New Name", reread!.PatientName);
        Assert.Equal("0770", reread.PhoneNumber);
    }

    [Fact]
    public async Task DeletedPatientIsGone()
    {
        var patient = NewPatient("P-400", "To Delete");
        await _service.AddPatientAsync(patient);

        await new PatientService(new AppDbContext()).DeletePatientAsync(patient.Id);

        Assert.Null(await new PatientService(new AppDbContext()).GetPatientByIdAsync(patient.Id, null));
    }

    [Fact]
    public async Task DoctorSeesOwnPatientsAndTodaysAppointmentsOnly()
    {
        var doctor = new User { Username = "doc", Role = "Doctor" };
        var other = Guid.NewGuid();
        // The doctor is never saved. Only its Id is used, as creator of Own and as assignee of the
        // appointments below.
        var own = NewPatient("P-501", "Own", doctor.Id);
        var booked = NewPatient("P-502", "Booked", other);
        var bookedDone = NewPatient("P-503", "Booked Done", other);
        var stranger = NewPatient("P-504", "Stranger", other);
        foreach (var p in new[] { own, booked, bookedDone, stranger })
            await new PatientService(new AppDbContext()).AddPatientAsync(p);
        // The doctor should see Booked through its open appointment today. Booked Done is hidden
        // because its appointment is completed, and Stranger because its appointment is tomorrow.
        _db.Appointments.Add(new Appointment { PatientId = booked.PatientGuid, AssignedToUserId = doctor.Id, AppointmentDate = DateTime.Today.AddHours(10) });
        _db.Appointments.Add(new Appointment { PatientId = bookedDone.PatientGuid, AssignedToUserId = doctor.Id, AppointmentDate = DateTime.Today.AddHours(9), IsCompleted = true });
        _db.Appointments.Add(new Appointment { PatientId = stranger.PatientGuid, AssignedToUserId = doctor.Id, AppointmentDate = DateTime.Today.AddDays(1) });
        await _db.SaveChangesAsync();

        var seen = await new PatientService(new AppDbContext()).GetAllPatientsAsync(doctor);
        var admin = await new PatientService(new AppDbContext()).GetAllPatientsAsync(new User { Role = "Admin" });

        Assert.Equal(new[] { "Booked", "Own" }, seen.Select(p => p.PatientName).OrderBy(n => n));
        // An Admin user gets all four patients, whoever created them.
        Assert.Equal(4, admin.Count);
    }

    [Fact]
    public async Task CompletedAppointmentLeavesTodaysList()
    {
        var doctorId = Guid.NewGuid();
        var later = new Appointment { PatientName = "B", AssignedToUserId = doctorId, AppointmentDate = DateTime.Today.AddHours(15) };
        // First is added after Later yet starts at 08:00, so the expected order A, B shows the
        // list is sorted by time. The other doctor's entry and yesterday's must not appear.
        var first = new Appointment { PatientName = "A", AssignedToUserId = doctorId, AppointmentDate = DateTime.Today.AddHours(8) };
        foreach (var appointment in new[] { later, first,
            new Appointment { PatientName = "Other doctor", AssignedToUserId = Guid.NewGuid(), AppointmentDate = DateTime.Today.AddHours(9) },
            new Appointment { PatientName = "Yesterday", AssignedToUserId = doctorId, AppointmentDate = DateTime.Today.AddDays(-1) } })
            await _service.AddAppointmentAsync(appointment);

        var today = await new PatientService(new AppDbContext()).GetTodayActiveAppointments(doctorId);
        Assert.Equal(new[] { "A", "B" }, today.Select(a => a.PatientName));

        // Completing by Id takes A off the list, while B, still open, stays.
        await new PatientService(new AppDbContext()).CompleteAppointment(first.Id);

        var after = await new PatientService(new AppDbContext()).GetTodayActiveAppointments(doctorId);
        Assert.Equal("B", Assert.Single(after).PatientName);
    }
}
