/*
 * Stores an account's cookie id, username, password and role.
 */
namespace HollywoodQuizServer.Models
{
    public class Users
    {
        public int Id { get; set; }
        public string CookieId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public UserRoles UserRole { get; set; }

    }
}
