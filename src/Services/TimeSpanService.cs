/*
 * Gives one second as 1000 so callers can scale counts of seconds, e.g. 5 * OneSecond is 5000.
 */
namespace HollywoodQuizServer.Services{
     public static class TimeSpanService
    {        
        public static int OneSecond { get {return 1000;} }
    }
}
