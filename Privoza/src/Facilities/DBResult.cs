using System.Collections.Generic;

namespace Privoza.Facilities
{
    /// <summary>
    /// The rows of one result set, in the order the server sent them.
    /// </summary>
    public class DBResult : List<DBRow>
    {
    }
}
