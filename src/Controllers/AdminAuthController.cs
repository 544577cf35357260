/*
 * Handles admin login by finding a user with the given username and the Admin role, then checking
 * the request password against that user's stored hash. On success it returns a session token; on
 * failure it still replies 200 OK with an error field.
 */
using System.Linq;
using HollywoodQuizServer.Dto.API;
using HollywoodQuizServer.Models;
using HollywoodQuizServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace HollywoodQuizServer.Controllers
{
    [Route("api/admin/[controller]")]
    [ApiController]
    public class AdminAuthController : Controller
    {
        private readonly HollywoodQuizContext _context;

        public AdminAuthController(HollywoodQuizContext context)
        {
            _context = context;
        }

        [HttpPost]
        public IActionResult Auth(AdminAuthRequest request)
        {
            // The role filter means a non-admin account with a matching username fails exactly
            // like an unknown username.
            Users admin = _context.User
                .Where(t => t.Username == request.Username)
                .Where(t => t.UserRole == UserRoles.Admin)
                .FirstOrDefault();
            // The stored password is a salted hash made by PasswordHasher.
            if(admin != null && new PasswordHasher<Users>().VerifyHashedPassword(admin, admin.Password, request.Password) != PasswordVerificationResult.Failed)
            {
                // Only a Failed result is rejected, so SuccessRehashNeeded also lands here; the
                // token carries the admin Id and the Admin role.
                var token = HelperMethodService.CreateSessionToken("0", admin.Id.ToString(), UserRoles.Admin);
                return Ok(new { token });
            }
            else
            {
                // Clients have to check the body for the error field, because the status code is
                // the same as on success.
                return Ok(new { error = "auth_failed" });
            }
        }

    }
}
