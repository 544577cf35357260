/*
 * Creates a new context from the options that a DI-built context stored statically, so it only
 * works after one exists, as SeedService ensures at startup.
 */
using Microsoft.EntityFrameworkCore;
using HollywoodQuizServer.Models;
using Microsoft.Extensions.DependencyInjection;

namespace HollywoodQuizServer.Services
{
    public class DatabaseContextPoolService
    {
        public static HollywoodQuizContext GetContext()
        {
            return new HollywoodQuizContext(HollywoodQuizContext.Options);
        }
    }
}
