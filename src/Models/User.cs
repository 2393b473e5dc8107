/*
 * User account with a generated GUID id, a username, a password hash, a role defaulting to Doctor,
 * and an admin flag.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace TorriBex.Models;

public class User
{
    public Guid Id { get; set; } = Guid.NewGuid();

    [Required]
    public string Username { get; set; } = string.Empty;

    [Required]
    public string PasswordHash { get; set; } = string.Empty;

    [Required]
    public string Role { get; set; } = "Doctor";

    public bool IsAdmin { get; set; }
}
