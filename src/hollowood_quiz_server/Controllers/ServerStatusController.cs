/*
 * Answers GET /api/ServerStatus with status 200 and a fixed text so clients can check that the
 * server is up; it has no Authorize attribute, so any caller can reach it.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using HollywoodQuizServer.Models;
using Microsoft.EntityFrameworkCore;
using HollywoodQuizServer.Sockets.EntrySocket;
using HollywoodQuizServer.Sockets.QuestionSocket.PlayerLogic;
using HollywoodQuizServer.Services;
using HollywoodQuizServer.Libs;

namespace hollowood_quiz_server.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class ServerStatusController : ControllerBase
    {
        [HttpGet]
        public IActionResult Index()
        {
            return Ok("Hollywood Quiz Server Up V.1.0");
        }
    }
}
