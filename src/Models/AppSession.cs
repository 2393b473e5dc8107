/*
 * Holds the signed-in user for the whole process; IsAdmin needs Role to equal "Admin" exactly.
 */
namespace TorriBex.Models
{
    public static class AppSession
    {
        public static User? CurrentUser { get; set; }

        public static bool IsLoggedIn => CurrentUser != null;

        public static bool IsAdmin => CurrentUser?.Role == "Admin";
    }
}
