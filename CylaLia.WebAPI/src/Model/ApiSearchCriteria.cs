namespace CylaLia.WebAPI.Model
{
    /// The search part of the query string: the table the content lines are read as (default the storage units' content table).
    public class ApiSearchCriteria
    {
        public string SearchLinesDBTableName { get; set; } = "@" + CylaLia.Base.SU.SUManager.LinesTable;
    }
}
