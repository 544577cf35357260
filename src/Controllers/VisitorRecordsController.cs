/*
 * Serves administrator-only analytics over visitor records and games, one POST endpoint per
 * report. Each endpoint turns the request's FromDate to ToDate span into one DateTime per calendar
 * day with GetDateRange. It then buckets VisitorRecord rows by the day part of their Date and
 * counts distinct CookieId values per VisitorLocation. DailyView and FunnelTracking return one row
 * per day, while PlayerCount returns one row per cookie holding a count for each day.
 */
using HollywoodQuizServer.Dto.API;
using HollywoodQuizServer.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HollywoodQuizServer.Controllers
{
    /// <summary>
    /// Only callers in the Administrator role reach these routes, and [controller] makes the base
    /// path api/admin/VisitorRecords.
    /// </summary>
    [Authorize(Roles = "Administrator")]
    [Route("api/admin/[controller]"), ApiController]
    public class VisitorRecordsController : Controller
    {
        /// <summary>
        /// Injected database context used by every endpoint and also queried by IsFirstTimePlayer.
        /// </summary>
        private readonly HollywoodQuizContext context;

        public VisitorRecordsController(HollywoodQuizContext context)
        {
            this.context = context;
        }

        [HttpPost("analytics")]
        public IActionResult DailyView(DailyViewRequest request)
        {
            var days = GetDateRange(request.FromDate, request.ToDate);

            // All visitor records and games are loaded once before the loop, and the per-day
            // filtering happens in memory.
            var visitorRecords = context.VisitorRecord.ToList();
            var games = context.Game.Include(t => t.GamePlayers).ToList();

            var dailyUsers = new List<DailyUsers>();
            foreach (var date in days)
            {
                var visitorRecordsDate = visitorRecords.Where(t => t.Date.Date == date.Date);
                // Counts distinct cookies that entered a game that day by grouping on CookieId, so
                // a cookie with three EnterGame records counts once.
                var uniquePlayerEntered = visitorRecordsDate.Where(t => t.VisitorLocation == VisitorLocation.EnterGame)
                    .GroupBy(t => t.CookieId).Count();

                var gamesDate = games.Where(t => t.StartTime.Date == date.Date).ToList();

                // Sums player rows over the day's games, so one player who joined two games adds
                // 2.
                var totalGamePlayers = 0;
                foreach (var game in gamesDate)
                {
                    var count = game.GamePlayers.Count();
                    totalGamePlayers += count;
                }

                // Cookies seen in a game that day; each is classed below as first-time or repeat,
                // so FirstTimePlayers plus RepeatPlayers equals UniquePlayerInGameDay.
                var playersUniqueIds = visitorRecordsDate.Where(t => t.VisitorLocation == VisitorLocation.InGame)
                    .GroupBy(t => t.CookieId).ToList();

                var totalJackpot = gamesDate.Sum(t => t.Jackpot);
                int firstTimePlayers = 0;
                int repeatPlayers = 0;
                foreach (var playerId in playersUniqueIds)
                {
                    // Runs one database query per cookie per day.
                    if (IsFirstTimePlayer(date, playerId.Key, visitorRecords))
                        firstTimePlayers++;
                    else
                        repeatPlayers++;
                }

                dailyUsers.Add(new DailyUsers
                {
                    Day = date,
                    UniquePlayerEntered = uniquePlayerEntered,
                    TotalGamePlayed = gamesDate.Count,
                    TotalGamePlayers = totalGamePlayers,
                    TotalJackpot = totalJackpot,
                    UniquePlayerInGameDay = playersUniqueIds.Count(),
                    DisconnectedGameDay = visitorRecordsDate.Where(t => t.VisitorLocation == VisitorLocation.InGameDisconnected).GroupBy(t => t.CookieId).Count(),
                    FirstTimePlayers = firstTimePlayers,
                    RepeatPlayers = repeatPlayers
                });
            }

            // Rows come out sorted by Day.
            return Ok(dailyUsers.OrderBy(t => t.Day));
        }

        [HttpPost("funnelTracking")]
        public IActionResult FunnelTracking(DailyViewRequest request)
        {
            var trackings = new List<Tracking>();
            var days = GetDateRange(request.FromDate, request.ToDate);

            var visitorRecords = context.VisitorRecord.ToList();
            foreach (var date in days)
            {
                var visitorRecordsDate = visitorRecords.Where(t => t.Date.Date == date.Date);

                // Unlike DailyView, the day's player rows are counted by a separate database query
                // for each day.
                var totalGamePlayers = context.Game.Where(t => t.StartTime.Date == date.Date).Include(t => t.GamePlayers).SelectMany(t => t.GamePlayers).Count();
                
                var playersDisconnected = visitorRecordsDate.Where(t => t.VisitorLocation == VisitorLocation.InGameDisconnected)
                    .GroupBy(t => t.CookieId).Count();
                // With 10 player rows and 3 disconnected cookies, this gives 7.
                var playersPlayFullGame = totalGamePlayers - playersDisconnected;

                var playersUniqueIds = visitorRecordsDate.Where(t => t.VisitorLocation == VisitorLocation.EnterGame)
                    .GroupBy(t => t.CookieId);
                var playersUseGameChat = visitorRecordsDate.Where(t => t.VisitorLocation == VisitorLocation.VisitorChat)
                    .GroupBy(t => t.CookieId);
                var playersMoreThanOneGame = 0;
                foreach (var visitorRecord in playersUniqueIds)
                {
                    // A cookie counts when its group holds two or more EnterGame records that day,
                    // so a count of 2 is counted and a count of 1 is not.
                    var totalGames = visitorRecord.ToList().Count();
                    if(totalGames>1)
                    {
                        playersMoreThanOneGame++;
                    }

                }

                trackings.Add(new Tracking()
                {
                    Day = date,
                    TotalGamePlayers = totalGamePlayers,
                    PlayersDisconnected = playersDisconnected,
                    PlayersPlayFullGame = playersPlayFullGame,
                    PlayMoreThanOneGame = playersMoreThanOneGame,
                    PlayerUseGameChat = playersUseGameChat.Count()
                });
            }

            return Ok(trackings);
        }

        [HttpPost("playerCount")]
        public IActionResult PlayerCount(DailyViewRequest request)
        {
            // The lower bound is midnight at the start of FromDate and the upper bound is
            // exclusive midnight after ToDate, so the whole last day is included even when ToDate
            // carries a time.
            var visitorRecord = context.VisitorRecord.Where(t => t.Date >= request.FromDate.Date && t.Date < request.ToDate.Date.AddDays(1))
                .Where(t => t.VisitorLocation == VisitorLocation.EnterGame)
                .ToList();
            var visitorRecordGroupByPlayer = visitorRecord.GroupBy(t => t.CookieId);
            var dates = GetDateRange(request.FromDate, request.ToDate);

            var playerDays = new List<PlayerDay>();
            foreach (var playerDay in visitorRecordGroupByPlayer)
            {
                var detail = new PlayerDay
                {
                    PlayerId = playerDay.Key
                };

                var detailDays = new List<PlayerDayDetail>();
                foreach (var date in dates)
                {
                    // Days with no entries still get a detail with Count 0, so every player has
                    // exactly one detail per day in the range.
                    var count = playerDay.Where(t => t.Date.Date == date.Date).Count();
                    var day = new PlayerDayDetail
                    {
                        Count = count,
                        Day = date
                    };

                    detailDays.Add(day);
                }

                detail.PlayerDayDetail = detailDays;
                playerDays.Add(detail);
            }

            return Ok(playerDays);
        }

        /// <summary>
        /// Returns from, from+1 day and so on while the day part stays at or before to's day,
        /// keeping from's time of day; from Monday 10:30 to Wednesday 08:00 yields three entries at
        /// 10:30, and a to earlier than from yields an empty list.
        /// </summary>
        private List<DateTime> GetDateRange(DateTime from, DateTime to)
        {
            var dates = new List<DateTime>();

            var i = 0;
            while(true)
            {
                var date = from.AddDays(i);
                if(date.Date <= to.Date)
                {
                    dates.Add(date);
                    i++;
                }
                else
                {
                    break;
                }
            }

            return dates;
        }

        /// <summary>
        /// Returns false as soon as the database holds any record for the cookie dated before the
        /// start of date, so records later that same day still count as first-time.
        /// </summary>
        private bool IsFirstTimePlayer(DateTime date, string cookieId, List<VisitorRecords> visitorRecords)
        {
            var result = context.VisitorRecord.Where(t => t.CookieId == cookieId);
            var isFirstTime = true;
            foreach (var record in result)
            {
                if(record.Date.Date < date.Date)
                {
                    isFirstTime = false;
                }
            }

            return isFirstTime;
        }

        /// <summary>
        /// One day's row in the DailyView response.
        /// </summary>
        private class DailyUsers
        {
            public DateTime Day { get; internal set; }
            public int UniquePlayerEntered { get; internal set; }
            public int UniquePlayerInGameDay { get; internal set; }
            public int DisconnectedGameDay { get; internal set; }
            public int FirstTimePlayers { get; internal set; }
            public int RepeatPlayers { get; internal set; }
            public int TotalGamePlayed { get; internal set; }
            public decimal TotalJackpot { get; internal set; }
            public int TotalGamePlayers { get; internal set; }
        }
    }

    /// <summary>
    /// One day's EnterGame count for a single cookie in the PlayerCount response.
    /// </summary>
    class PlayerDayDetail
    {
        public int Count { get; internal set; }
        public DateTime Day { get; internal set; }
    }

    class PlayerDay
    {
        public string PlayerId { get; internal set; }
        public List<PlayerDayDetail> PlayerDayDetail { get; internal set; }
    }

    /// <summary>
    /// One day's row in the FunnelTracking response.
    /// </summary>
    class Tracking
    {
        public int TotalGamePlayers { get; set; }
        public int PlayersPlayFullGame { get; set; }
        public int PlayMoreThanOneGame { get; set; }
        public int PlayersDisconnected { get; set; }
        public int PlayerUseGameChat { get; set; }
        public DateTime Day { get; internal set; }
    }
}
