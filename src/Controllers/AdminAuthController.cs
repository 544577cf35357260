using System.Linq;
using HollywoodQuizServer.Dto.API;
using HollywoodQuizServer.Models;
using HollywoodQuizServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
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
            Users admin = _context.User
                .Where(t => t.Username == request.Username &&
                t.Password == request.Password)
                .Where(t => t.UserRole == UserRoles.Admin)
                .FirstOrDefault();
            if(admin != null)
            {
                var token = HelperMethodService.CreateSessionToken("0", admin.Id.ToString(), UserRoles.Admin);
                return Ok(new { token });
            }
            else
            {
                return Ok(new { error = "auth_failed" });
            }
        }

    }
}
