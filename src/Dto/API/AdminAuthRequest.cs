/*
 * Admin login body; with ApiController, a missing field gets an automatic 400 response.
 */
using System.ComponentModel.DataAnnotations;

namespace HollywoodQuizServer.Dto.API
{
    public class AdminAuthRequest
    {
        [Required]
        public string Username { get; set; }

        [Required]
        public string Password { get; set; }
    }
}
