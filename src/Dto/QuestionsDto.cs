/*
 * Question payload with text, level and a flag marking the final question.
 */
namespace HollywoodQuizServer.Dto
{
    public class QuestionsDto
    {
        public string Content { get; set; }
        public int Level { get; set; }
        public bool IsLastQuestion { get; set; }
    }
}
