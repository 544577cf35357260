/*
 * Payload sent after a question with the correct answer and the player's summed score.
 */
namespace HollywoodQuizServer.Dto
{
    public class AnswerResultDto
    {
        public string CorrectAnswer { get; set; }
        public decimal Score { get; set; }
    }
}
