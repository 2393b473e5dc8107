/*
 * Holds the current user's id and admin flag as settable values, with no logic.
 */
namespace TorriBex.Services;

public class CurrentUserService : ICurrentUserService
{
    public Guid UserId { get; set; }
    public bool IsAdmin { get; set; }
}
