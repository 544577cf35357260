/*
 * Applies pending Entity Framework migrations and marks every game still stored as Started as
 * CrashedAfterStarted; Startup calls both, in that order, before the game socket logic is
 * initialized.
 */
using HollywoodQuizServer.Models;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace HollywoodQuizServer.Services
{
    public class SeedService
    {
        private readonly HollywoodQuizContext _context;
        public SeedService(
            HollywoodQuizContext context)
        {
            this._context = context;
        }

        public void Migrate()
        {
            _context.Database.Migrate();
        }

        public void HandleGameCrash()
        {
            var gamesThatCrashed = _context.Game.Where(t => t.GameState == GameStateType.Started);
            
            foreach(Games game in gamesThatCrashed)
            {
                game.GameState = GameStateType.CrashedAfterStarted;
            }
            
            // A single SaveChanges writes all the state changes tracked in the loop.
            _context.SaveChanges();
        }

    }
}
