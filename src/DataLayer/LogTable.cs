namespace DataLayer
{
    /// <summary>
    /// A run's log row. NAME, the loader's, stands where LoadersTableElemById has it, so that
    /// either table resolves it to the same index.
    /// </summary>
    public class LogTable : BaseTable
    {
        public enum ColName
        {
            NAME, TABNAME_ID, DATE_LOAD, DATE_END
        }

        public LogTable() : base(typeof(ColName))
        {
        }
    }
}
