/*
 * Reads and writes patients and their appointments through one shared AppDbContext. Patient reads
 * that take a User go through ApplyUserFilter, which limits a doctor to patients they created or
 * have an open appointment with today. The list reads build fresh Patient objects, then fill in
 * and save any empty PatientGuid. Writes either add, attach with chosen columns marked modified,
 * or load and change tracked entities, and several failure paths detach the entity so it does not
 * linger in the shared context. Analysis JSON is checked before it is stored, and ceph data can be
 * moved from a file on disk into the row on first load.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using TorriBex.Data;
using TorriBex.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TorriBex.Services
{
    public class PatientService
    {
        /// <summary>
        /// Shared by every method, so entities tracked by one call stay tracked for the next; this
        /// is why failing writes detach what they added or changed.
        /// </summary>
        private readonly AppDbContext _dbContext;

        public PatientService(AppDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// With no user, or any role other than "Doctor", the query comes back unchanged. For a
        /// doctor it keeps patients whose CreatedByUserId is the doctor's Id, or who have an
        /// appointment assigned to that doctor, dated today and not completed. The Any over
        /// db.Appointments is part of the expression, so it runs in the SQL as a subquery. Example:
        /// another doctor's patient with an appointment to this doctor tomorrow stays hidden until
        /// that day.
        /// </summary>
        private IQueryable<Patient> ApplyUserFilter(IQueryable<Patient> query, User? currentUser, AppDbContext db)
        {
            if (currentUser == null) return query;

            if (currentUser.Role == "Doctor")
            {
                var doctorId = currentUser.Id;
                // Read once from the local clock with the time at midnight and compared with
                // AppointmentDate.Date, so 23:30 today matches but 00:10 tomorrow does not.
                var today = DateTime.Today;

                return query.Where(p =>
                    p.CreatedByUserId == doctorId ||
                    db.Appointments.Any(a =>
                        a.PatientId == p.PatientGuid &&
                        a.AssignedToUserId == doctorId &&
                        a.AppointmentDate.Date == today &&
                        !a.IsCompleted)
                );
            }

            return query;
        }

        public async Task<List<Patient>> GetAllPatientsAsync(User? currentUser)
        {
            var db = _dbContext;
            // Untracked because the rows are projected into new Patient objects anyway;
            // EnsureGuids attaches only those that need a GUID.
            var query = db.Patients.AsNoTracking();
            query = ApplyUserFilter(query, currentUser, db);

            // Newest first. The projection names its columns, so any Patient property not listed,
            // such as DoctorId, keeps its default in the returned objects.
            var patients = await query
                .OrderByDescending(p => p.CreatedAt)
                .Select(p => new Patient
                {
                    Id = p.Id,
                    PatientGuid = p.PatientGuid,
                    PatientIdNumber = p.PatientIdNumber,
                    PatientName = p.PatientName,
                    PhoneNumber = p.PhoneNumber,
                    Age = p.Age,
                    Gender = p.Gender,
                    CephImagePath = p.CephImagePath,
                    ProfileImagesPaths = p.ProfileImagesPaths,
                    Model3DPath = p.Model3DPath,
                    Notes = p.Notes,
                    CephAnalysisData = p.CephAnalysisData,
                    ModelAnalysisData = p.ModelAnalysisData,
                    CreatedAt = p.CreatedAt,
                    CreatedByUserId = p.CreatedByUserId
                })
                .ToListAsync();

            EnsureGuids(patients);
            return patients;
        }

        public async Task<Patient?> GetPatientByIdAsync(int id, User? currentUser)
        {
            var db = _dbContext;
            // Tracked, unlike the list reads, so the returned entity can be changed and saved
            // later on the same context.
            var query = db.Patients.AsQueryable();
            query = ApplyUserFilter(query, currentUser, db);

            var patient = await query.FirstOrDefaultAsync(p => p.Id == id);
            if (patient != null)
                EnsurePatientGuid(patient, db);
            return patient;
        }

        public async Task<Patient?> GetPatientWithAnalysisAsync(Guid patientGuid, User? currentUser)
        {
            var db = _dbContext;
            var query = db.Patients.AsQueryable();
            query = ApplyUserFilter(query, currentUser, db);

            return await query.FirstOrDefaultAsync(p => p.PatientGuid == patientGuid);
        }

        public async Task<bool> IsPatientIdNumberTakenAsync(string patientIdNumber, int? excludeId = null)
        {
            // IgnoreQueryFilters also counts rows hidden by any model-level query filter, and no
            // user filter is applied, so a number held by another doctor's patient counts as
            // taken.
            var query = _dbContext.Patients.IgnoreQueryFilters()
                .Where(p => p.PatientIdNumber == patientIdNumber);

            // Lets an edit keep its own number: for patient 7 holding "A12", checking "A12" with
            // excludeId 7 gives false unless another row also has it.
            if (excludeId.HasValue)
                query = query.Where(p => p.Id != excludeId.Value);

            return await query.AnyAsync();
        }

        public async Task AddPatientAsync(Patient patient)
        {
            var db = _dbContext;
            // The owner is filled in only when the caller left CreatedByUserId empty and a session
            // user exists; DoctorId is set to the same id only in that case.
            if (patient.CreatedByUserId == Guid.Empty && AppSession.CurrentUser != null)
            {
                patient.CreatedByUserId = AppSession.CurrentUser.Id;
                patient.DoctorId = AppSession.CurrentUser.Id;
            }

            // Checks all rows and throws the "DUPLICATE_ID" message callers can match on; the
            // catch below also covers a row saved between this check and the save.
            var duplicate = await db.Patients.IgnoreQueryFilters()
                .AnyAsync(p => p.PatientIdNumber == patient.PatientIdNumber);
            if (duplicate)
                throw new InvalidOperationException("DUPLICATE_ID");

            db.Patients.Add(patient);
            try
            {
                await db.SaveChangesAsync();
            }
            catch (DbUpdateException ex) when (ex.InnerException is SqliteException sqlEx && sqlEx.SqliteErrorCode == 19)
            {
                // Removes the Added entry so a later SaveChanges on the shared context does not
                // retry the insert.
                db.Entry(patient).State = EntityState.Detached;
                throw new InvalidOperationException("DUPLICATE_ID");
            }
            catch (Exception)
            {
                db.Entry(patient).State = EntityState.Detached;
                throw;
            }
        }
        public async Task<List<Appointment>> GetTodayActiveAppointments(Guid doctorId)
        {
            // Uses the same today, assigned and open conditions as the doctor filter, ordered by
            // appointment time.
            return await _dbContext.Appointments
                .Where(a => a.AppointmentDate.Date == DateTime.Today && a.AssignedToUserId == doctorId && !a.IsCompleted)
                .OrderBy(a => a.AppointmentDate)
                .ToListAsync();
        }

        public async Task AddAppointmentAsync(Appointment appointment)
        {
            var db = _dbContext;
            db.Appointments.Add(appointment);
            await db.SaveChangesAsync();
        }

        public async Task CompleteAppointment(Guid appointmentId)
        {
            var db = _dbContext;
            // Key lookup that returns a tracked instance; an unknown id does nothing and raises
            // nothing.
            var appt = await db.Appointments.FindAsync(appointmentId);
            if (appt != null)
            {
                appt.IsCompleted = true;
                await db.SaveChangesAsync();
            }
        }

        public async Task UpdatePatientAsync(Patient patient)
        {
            var db = _dbContext;
            // Attach marks the entity Unchanged, and only the nine properties flagged below go
            // into the UPDATE, so analysis data, CreatedAt and owner keep their stored values. Id
            // must be set, and Attach throws if another instance with the same key is already
            // tracked.
            var entry = db.Patients.Attach(patient);
            entry.Property(x => x.PatientName).IsModified = true;
            entry.Property(x => x.PatientIdNumber).IsModified = true;
            entry.Property(x => x.PhoneNumber).IsModified = true;
            entry.Property(x => x.Age).IsModified = true;
            entry.Property(x => x.Gender).IsModified = true;
            entry.Property(x => x.CephImagePath).IsModified = true;
            entry.Property(x => x.ProfileImagesPaths).IsModified = true;
            entry.Property(x => x.Model3DPath).IsModified = true;
            entry.Property(x => x.Notes).IsModified = true;
            await db.SaveChangesAsync();
        }

        public async Task<AnalysisUpdateResult> UpdateAnalysisDataAsync(Guid patientGuid, string jsonData, AnalysisType analysisType)
        {
            // Checked before a transaction is opened; null or empty JSON fails here.
            if (!ValidateJson(jsonData))
                return AnalysisUpdateResult.Fail(AnalysisUpdateError.InvalidJsonFormat);

            var db = _dbContext;
            using var tx = await db.Database.BeginTransactionAsync();
            Patient? patient = null;
            try
            {
                // Tracked, so assigning one property makes SaveChanges write only that column.
                patient = await db.Patients.FirstOrDefaultAsync(p => p.PatientGuid == patientGuid);
                if (patient == null)
                    return AnalysisUpdateResult.Fail(AnalysisUpdateError.PatientNotFound);

                // Any AnalysisType other than Ceph writes ModelAnalysisData.
                if (analysisType == AnalysisType.Ceph)
                    patient.CephAnalysisData = jsonData;
                else
                    patient.ModelAnalysisData = jsonData;

                await db.SaveChangesAsync();
                await tx.CommitAsync();
                return AnalysisUpdateResult.Ok(patient);
            }
            catch
            {
                await tx.RollbackAsync();
                // Detach so the rejected change is no longer tracked; otherwise a later
                // SaveChanges on this shared context would write it after all.
                if (patient != null) db.Entry(patient).State = EntityState.Detached;
                // Every exception, the save included, ends as DatabaseError, and its details are
                // not kept.
                return AnalysisUpdateResult.Fail(AnalysisUpdateError.DatabaseError);
            }
        }

        public async Task<string?> LoadAnalysisDataAsync(Guid patientGuid, AnalysisType analysisType)
        {
            var db = _dbContext;
            try
            {
                // Tracked so the file migration below can save into this row.
                var patient = await db.Patients.FirstOrDefaultAsync(p => p.PatientGuid == patientGuid);
                if (patient == null)
                    return null;

                string? data = analysisType == AnalysisType.Ceph
                    ? patient.CephAnalysisData
                    : patient.ModelAnalysisData;

                // A stored value wins; an empty string counts as missing and falls through to the
                // file.
                if (!string.IsNullOrEmpty(data))
                    return data;

                // Only ceph data has a file fallback; a model analysis with no stored data gives
                // null.
                if (analysisType == AnalysisType.Ceph)
                {
                    string legacyPath = StorageManager.GetAnalysisPath(patientGuid);
                    if (!System.IO.File.Exists(legacyPath))
                        return null;

                    try
                    {
                        string fileContent = await System.IO.File.ReadAllTextAsync(legacyPath);
                        // Parsed only to check it; a JsonException leaves the row unsaved and the
                        // file in place, and the raw text is what gets stored.
                        using var doc = JsonDocument.Parse(fileContent);

                        patient.CephAnalysisData = fileContent;
                        // Saved before the file is deleted, so a failed save reaches the outer
                        // catch and the file stays.
                        await db.SaveChangesAsync();

                        // Delete failures are logged rather than thrown, so the content is still
                        // returned.
                        TryDeleteFile(legacyPath);

                        return fileContent;
                    }
                    catch (JsonException)
                    {
                        return null;
                    }
                    catch (IOException)
                    {
                        return null;
                    }
                }

                return null;
            }
            catch
            {
                // Any other failure, database errors included, gives null, the same result as a
                // missing patient.
                return null;
            }
        }

        public async Task EnsurePatientHasGuidAsync(int patientId)
        {
            var db = _dbContext;
            var patient = await db.Patients.FindAsync(patientId);
            // Assigns a GUID only when the row has none; otherwise nothing is saved.
            if (patient != null && patient.PatientGuid == Guid.Empty)
            {
                patient.PatientGuid = Guid.NewGuid();
                await db.SaveChangesAsync();
            }
        }

        public async Task DeletePatientAsync(int id)
        {
            var db = _dbContext;
            var patient = await db.Patients.FindAsync(id);
            if (patient != null)
            {
                db.Patients.Remove(patient);
                await db.SaveChangesAsync();
                // Files are removed only after the row is gone, using paths from the loaded
                // entity, with null paths passed as "".
                StorageManager.CleanupPatientFiles(patient.PatientGuid, patient.PatientIdNumber, patient.CephImagePath ?? "", patient.ProfileImagesPaths ?? "", patient.Model3DPath ?? "");
            }
        }

        public async Task<List<Patient>> SearchPatientsAsync(string query, User? currentUser)
        {
            // A blank or whitespace-only query falls back to the full filtered list, GUID backfill
            // included.
            if (string.IsNullOrWhiteSpace(query))
                return await GetAllPatientsAsync(currentUser);

            var db = _dbContext;
            // Both sides are lower-cased for a case-insensitive substring match, so "ali" finds
            // "Ali Hassan"; the null checks keep empty columns out. No ordering is applied, unlike
            // GetAllPatientsAsync.
            string lowerQuery = query.ToLower();
            var queryable = db.Patients.AsNoTracking();
            queryable = ApplyUserFilter(queryable, currentUser, db);

            var patients = await queryable
                .Where(p => (p.PatientName != null && p.PatientName.ToLower().Contains(lowerQuery)) ||
                            (p.PatientIdNumber != null && p.PatientIdNumber.ToLower().Contains(lowerQuery)) ||
                            (p.PhoneNumber != null && p.PhoneNumber.ToLower().Contains(lowerQuery)))
                .Select(p => new Patient
                {
                    Id = p.Id,
                    PatientGuid = p.PatientGuid,
                    PatientIdNumber = p.PatientIdNumber,
                    PatientName = p.PatientName,
                    PhoneNumber = p.PhoneNumber,
                    Age = p.Age,
                    Gender = p.Gender,
                    CephImagePath = p.CephImagePath,
                    ProfileImagesPaths = p.ProfileImagesPaths,
                    Model3DPath = p.Model3DPath,
                    Notes = p.Notes,
                    CephAnalysisData = p.CephAnalysisData,
                    ModelAnalysisData = p.ModelAnalysisData,
                    CreatedAt = p.CreatedAt,
                    CreatedByUserId = p.CreatedByUserId
                }).ToListAsync();

            EnsureGuids(patients);
            return patients;
        }

        /// <summary>
        /// The patients are untracked projections. Each one with an empty GUID is attached with
        /// only PatientGuid marked modified, so the UPDATE touches that column alone. All changes
        /// go out in one synchronous SaveChanges, and the attached objects stay tracked afterwards.
        /// </summary>
        private void EnsureGuids(List<Patient> patients)
        {
            var db = _dbContext;
            bool changed = false;
            foreach (var p in patients)
            {
                if (p.PatientGuid == Guid.Empty)
                {
                    p.PatientGuid = Guid.NewGuid();
                    db.Patients.Attach(p).Property(x => x.PatientGuid).IsModified = true;
                    changed = true;
                }
            }
            if (changed) db.SaveChanges();
        }

        /// <summary>
        /// Same as EnsureGuids for one patient; called with an entity that may already be tracked,
        /// it ends with only PatientGuid marked modified.
        /// </summary>
        private void EnsurePatientGuid(Patient patient, AppDbContext db)
        {
            if (patient.PatientGuid == Guid.Empty)
            {
                patient.PatientGuid = Guid.NewGuid();
                db.Patients.Attach(patient).Property(x => x.PatientGuid).IsModified = true;
                db.SaveChanges();
            }
        }

        /// <summary>
        /// True for any well-formed JSON value, so a bare 42 or the literal null passes as well as
        /// an object.
        /// </summary>
        public static bool ValidateJson(string? json)
        {
            if (string.IsNullOrEmpty(json))
                return false;
            try
            {
                using var doc = JsonDocument.Parse(json);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Missing files are skipped, and failures go to App.Logger when one is set.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (System.IO.File.Exists(path))
                    System.IO.File.Delete(path);
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(ex, "Handled exception");
            }
        }
    }
}
