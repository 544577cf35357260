/*
 * Date range request; DataType.Date only marks the fields as dates and does not check that
 * FromDate precedes ToDate.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace HollywoodQuizServer.Dto.API
{
    public class DailyViewRequest
    {
        [DataType(DataType.Date)]
        public DateTime FromDate { get; set; }
        [DataType(DataType.Date)]
        public DateTime ToDate { get; set; }
    }
}
