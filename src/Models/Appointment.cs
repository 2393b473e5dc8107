/*
 * Plain appointment record linking a patient, by id and name, to a date and visit type; each new
 * instance gets a fresh Id.
 */
using System;

namespace TorriBex.Models
{
    public class Appointment
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid PatientId { get; set; }
        public string PatientName { get; set; } = string.Empty;
        public DateTime AppointmentDate { get; set; }
        public string VisitType { get; set; } = string.Empty;
        public bool IsCompleted { get; set; }

        /// <summary>
        /// Guid.Empty here means no user is assigned.
        /// </summary>
        public Guid AssignedToUserId { get; set; } = Guid.Empty;
    }
}
