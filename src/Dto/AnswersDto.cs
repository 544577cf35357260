/*
 * Answer option holding an identifier and its display text.
 */
namespace HollywoodQuizServer.Dto 
{
    public class AnswersDto
    {
        public int Id { get; set; }
        public string Content { get; set; }
    }
}
