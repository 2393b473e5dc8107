namespace TorriBex.Services;

/// <summary>
/// The signed-in user's identity, shared by the screens through dependency injection.
/// </summary>
public interface ICurrentUserService
{
    Guid UserId { get; set; }
    bool IsAdmin { get; set; }
}
