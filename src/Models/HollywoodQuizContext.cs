/*
 * Entity Framework context that exposes the quiz tables for games, game players, score rows, users
 * and visitor records.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace HollywoodQuizServer.Models
{
    public class HollywoodQuizContext : DbContext
    {
        
        public static DbContextOptions<HollywoodQuizContext> Options { get; set; }

        public HollywoodQuizContext(DbContextOptions<HollywoodQuizContext> options) : base(options) {

            // Each construction overwrites this static copy of the options, which
            // DatabaseContextPoolService uses to build contexts outside dependency injection.
            Options = options;

        }
        

        public DbSet<GamePlayers> GamePlayer { get; set; }
        public DbSet<Games> Game { get; set; }
        public DbSet<GamePlayerScores> GamePlayerScores { get; set; }
        public DbSet<Users> User { get; set; }
        public DbSet<VisitorRecords> VisitorRecord { get; set; }

    }
}
