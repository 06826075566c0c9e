using System;

namespace Privoza.Facilities
{
    /// <summary>
    /// A date without its time: Database writes its Date as yyyy-MM-dd.
    /// </summary>
    public class DBDate
    {
        public DateTime Date { get; set; }

        public DBDate(DateTime date)
        {
            Date = date.Date;
        }
    }
}
