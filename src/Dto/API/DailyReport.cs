/*
 * Report type with no properties; its constructor does nothing.
 */
using System.ComponentModel.DataAnnotations;

namespace HollywoodQuizServer.Dto.API
{
    public class DailyReport
    {
        public DailyReport()
        {

        }
    }
}
