/*
 * Patient record holding identity and contact text, paths to the ceph image, profile images and 3D
 * model, stored analysis text, and the GUIDs of the creating user and doctor. Only PatientIdNumber
 * is marked required.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace TorriBex.Models;

public class Patient
{
    public int Id { get; set; }

    [Required]
    public string PatientIdNumber { get; set; } = string.Empty; // ID Number

    public string PatientName { get; set; } = string.Empty;

    public string PhoneNumber { get; set; } = string.Empty;

    public string Age { get; set; } = string.Empty;

    public string Gender { get; set; } = string.Empty;

    /// <summary>
    /// A new GUID is generated for each instance unless a stored value overwrites it.
    /// </summary>
    public Guid PatientGuid { get; set; } = Guid.NewGuid();

    public string CephImagePath { get; set; } = string.Empty;

    public string ProfileImagesPaths { get; set; } = string.Empty; // Semicolon separated

    public string Model3DPath { get; set; } = string.Empty; // Path to STL

    public string Notes { get; set; } = string.Empty;

    public string CephAnalysisData { get; set; } = string.Empty;

    public string ModelAnalysisData { get; set; } = string.Empty; // Planning data separate

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public Guid CreatedByUserId { get; set; }

    public Guid DoctorId { get; set; }
}
