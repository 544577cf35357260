/*
 * Keeps one game player's score rows in memory and writes each new row to the database. Results go
 * to that player's last socket connection. An answer enters through PlayerSendAnswer, or through
 * AutoAnswerEveryAfterTimeout when time runs out; both ignore a question cursor that already has a
 * row, compute a point delta and store it with UpdatePlayerDatabase. PlayJoker adds a second row
 * copying a question's score, at most once per player. Totals are sums over
 * Player.GamePlayerScores, so every new row must be appended to that list as well as saved.
 */
using HollywoodQuizServer.Models;
using HollywoodQuizServer.Services;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HollywoodQuizServer.Dto;

namespace HollywoodQuizServer.Sockets.QuestionSocket.PlayerLogic
{
    public class PlayerLogic
    {
        /// <summary>
        /// Hub context used to send to this player's single connection id.
        /// </summary>
        private IHubContext<QuestionSocket> _socket;
        public bool IsJokerPlayed { get; set; } = false;
        public GamePlayers Player { get; set; }

        public PlayerLogic(GamePlayers player, IHubContext<QuestionSocket> socket)
        {
            this.Player = player;
            _socket = socket;
        }

        /// <summary>
        /// Sums only rows whose GamePlayerId matches this player and sends that total with the
        /// correct answer; the int sum widens to the decimal Score field.
        /// </summary>
        public async Task AnswerReveal(string correctAnswer)
        {
            var thisPlayerScore = Player.GamePlayerScores
                .Where(t => t.GamePlayerId == Player.Id)
                .Select(t => t.Score)
                .Sum();

            await _socket.Clients.Client(Player.LastSocketId).SendAsync("AnswerResult", new AnswerResultDto { CorrectAnswer = correctAnswer, Score = thisPlayerScore });
        }

        /// <summary>
        /// Sends the prepared final-score payload unchanged to the player's last connection under
        /// "FinalScore".
        /// </summary>
        public async Task SendPlayerFinalScores(PlayerFinalScoreType playerFinalScore)
        {
            await _socket.Clients.Client(Player.LastSocketId).SendAsync("FinalScore", playerFinalScore);
        }

        /// <summary>
        /// Unlike AnswerReveal, this sums every row in the list without filtering by player id.
        /// </summary>
        public int GetTotalScore() => Player.GamePlayerScores.Select(t => t.Score).Sum();

        /// <summary>
        /// Appends the row to the in-memory list first, so later duplicate checks and totals see it
        /// at once, then adds the same object to a pooled context and saves it.
        /// </summary>
        async Task UpdatePlayerDatabase(
            int time,
            int cursor,
            int score,
            string note,
            string correctAnswer,
            string playerAnswer,
            int totalQuestionTime)
        {
            GamePlayerScores newScore = new GamePlayerScores
            {
                GamePlayerId = Player.Id,
                MaxQuestionTime = totalQuestionTime,
                RecordedTime = time,
                QuestionCursor = cursor,
                CorrectAnswer = correctAnswer,
                PlayerAnswer = playerAnswer,
                Score = score,
                Note = note
            };
            Player.GamePlayerScores.Add(newScore);

            HollywoodQuizContext dbContext = DatabaseContextPoolService.GetContext();
            dbContext.GamePlayerScores.Add(newScore);
            await dbContext.SaveChangesAsync();
        }


        /// <summary>
        /// Runs only when no Joker row exists yet and exactly one row exists for the cursor,
        /// meaning the question was answered but not already jokered. The copied score doubles that
        /// question's effect on the total.
        /// </summary>
        public async Task PlayJoker(int cursor)
        {
            int jokerPlayedCount = Player.GamePlayerScores
                .Where(t => t.Type == GamePlayerScoreType.Joker)
                .Count();
            


            if (jokerPlayedCount == 0)
            {
                var lastPlayerScore = Player.GamePlayerScores
                    .Where(t => t.QuestionCursor == cursor);
                if(lastPlayerScore.Count() == 1)
                {
                    int playerTotalScore = this.GetTotalScore();
                    var doubleScoreAmount = lastPlayerScore.First().Score;
                    string note = "Joker Played";

                    // Example: a total of 180 minus a wrong answer of 100 leaves 80; the joker
                    // then finds 80 + -100 < 0 and deducts only 80, leaving a total of 0.
                    if (doubleScoreAmount < 0)
                    {
                        if(playerTotalScore + doubleScoreAmount < 0)
                        {
                            note += $" | Can't deduct {doubleScoreAmount} from player instead deduct {playerTotalScore}";
                            doubleScoreAmount = playerTotalScore * -1;
                        }
                    }

                    var newScore = new GamePlayerScores
                    {
                        GamePlayerId = Player.Id,
                        Note = note,
                        Type = GamePlayerScoreType.Joker,
                        Score = doubleScoreAmount,
                        QuestionCursor = cursor,
                    };

                    Player.GamePlayerScores.Add(newScore);

                    HollywoodQuizContext dbContext = DatabaseContextPoolService.GetContext();
                    dbContext.GamePlayerScores.Add(newScore);
                    await dbContext.SaveChangesAsync();
                }
            }
        }

        public async Task PlayerSendAnswer(
            string playerAnswer, 
            string correctAnswer, 
            int time, 
            int cursor, 
            int totalQuestionTime)
        {
            //Check if this question is already submited
            var playerCheckExistingList = Player.GamePlayerScores.Where(t => t.QuestionCursor == cursor).FirstOrDefault();
            // Any existing row for this cursor, whether from an answer, a timeout or a joker,
            // makes the submission a no-op, so only the first answer per question counts.
            if (playerCheckExistingList == null)
            {
                PlayerAnswerReturnType score;
                // Exact, case-sensitive string equality decides correctness.
                if (playerAnswer == correctAnswer)
                {
                    score = CalculateCorrectPoint(cursor, time, totalQuestionTime);
                }
                else
                {
                    score = CalculateWrongPoint(cursor);
                }

                await this.UpdatePlayerDatabase(time, cursor, score.Score, score.Note, correctAnswer, playerAnswer, totalQuestionTime);
                
            }
        }

        /// <summary>
        /// The base comes from the question number cursor + 1: 200 for 1 to 4, 300 for 5 to 8, 500
        /// for 9 or 10, and 0 otherwise. Points are base / (totalQuestionTime - 1) * time, so a
        /// larger time earns more; for example cursor 5, total 21 and time 15 give 300 / 20 * 15 =
        /// 225.
        /// </summary>
        private PlayerAnswerReturnType CalculateCorrectPoint(int cursor, int time, int totalQuestionTime)
        {
            int cursorPlusOne = cursor + 1;
            int questionTimer = totalQuestionTime - 1;

            decimal initialAmout = 0;
            if (cursorPlusOne >= 0 && cursorPlusOne < 5)
            {
                initialAmout = 200;
            }
            else if (cursorPlusOne > 4 && cursorPlusOne < 9)
            {
                initialAmout = 300;
            }
            else if (cursorPlusOne == 9 || cursorPlusOne == 10)
            {
                initialAmout = 500;
            }

            // A total time of 0 or 1 makes the divisor non-positive, so the score is 0 and there
            // is no division by zero.
            decimal convertValue = questionTimer > 0 ? ((initialAmout / questionTimer) * time) : 0;
            // Truncates toward zero; for example 200 / 6 * 5 = 166.66… becomes 166.
            int gainPoints = decimal.ToInt32(convertValue);

            return new PlayerAnswerReturnType
            {
                Score = gainPoints,
                Note = $"Correct answer, add '{gainPoints}' points for '{time}' time"
            };
        }

        /// <summary>
        /// Deductions use the question number cursor + 1: 100 for 1 to 4, 150 for 5 to 8, 250 for 9
        /// or 10, and 0 otherwise. The result is negative or zero and never takes the running total
        /// below zero.
        /// </summary>
        private PlayerAnswerReturnType CalculateWrongPoint(int cursor, bool isTimeExpired = false)
        {
            List<string> note = new List<string>();

            int cursorPlusOne = cursor + 1;
            int initialAmout = 0;
            if (cursorPlusOne > 0 && cursorPlusOne < 5)
            {
                initialAmout = 100;
            }
            else if (cursorPlusOne > 4 && cursorPlusOne < 9)
            {
                initialAmout = 150;
            }
            else if (cursorPlusOne == 9 || cursorPlusOne == 10)
            {
                initialAmout = 250;
            }

            int deductPoints = initialAmout;

            int currentTotalScore = Player.GamePlayerScores
                    .Select(t => t.Score)
                    .Sum();

            if (isTimeExpired == true)
            {
                note.Add($"Player did not answer on time");
            }

            // Example: with a total of 120 on question 6 (base 150), 120 - 150 < 0, so the score
            // is -120 and the total ends at 0; with a total of 300 the score is -150.
            if (currentTotalScore - deductPoints < 0)
            {
                note.Add($"Can't deduct '{deductPoints}' from player, Instead deduct '{currentTotalScore}'");
                deductPoints = currentTotalScore * -1;
            }
            else
            {
                note.Add($"Wrong answer, deduct '{deductPoints}' points");
                deductPoints *= -1;
            }

            string noteBuilder = "";
            // Each fragment is followed by " | ", so the note ends with a trailing separator, for
            // example "Player did not answer on time | Wrong answer, deduct '100' points | ".
            note.ForEach(n => noteBuilder += n + " | ");

            return new PlayerAnswerReturnType { Score = deductPoints, Note = noteBuilder };
        }

        /// <summary>
        /// For a player with no row for this cursor, records a time-expired wrong answer with time
        /// 0 and empty answer strings, scored by the same clamped deduction.
        /// </summary>
        public async Task AutoAnswerEveryAfterTimeout(int cursor, int totalQuestionTime)
        {
            //Check if this question is already submited
            var playerCheckExistingList = Player.GamePlayerScores.Where(t => t.QuestionCursor == cursor).FirstOrDefault();
            if (playerCheckExistingList == null)
            {
                var wrongAnswer = CalculateWrongPoint(cursor, true);
                if(wrongAnswer != null)
                {
                    await UpdatePlayerDatabase(0, cursor, wrongAnswer.Score, wrongAnswer.Note, "", "", totalQuestionTime);
                }
            }
        }
    }

    /// <summary>
    /// A point delta, positive for a correct answer and zero or negative for a wrong one, plus the
    /// note stored with it.
    /// </summary>
    public class PlayerAnswerReturnType
    {
        public int Score { get; set; }
        public string Note { get; set; }
    }

    /// <summary>
    /// Payload for SendPlayerFinalScores; Position can be set only within this assembly.
    /// </summary>
    public class PlayerFinalScoreType
    {
        public int FinalScore { get; set; }
        public int Tier { get; set; }
        public decimal WinPrice { get; set; }
        public int Position { get; internal set; }
        public List<TopPlayerDto> Top3Players { get; set; }
    }
}
