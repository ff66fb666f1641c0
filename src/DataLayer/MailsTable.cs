namespace DataLayer
{
    /// <summary>
    /// A loader's mail recipients.
    /// </summary>
    public class MailsTable : BaseTable
    {
        public enum ColName
        {
            MAIL
        }

        public MailsTable() : base(typeof(ColName))
        {
        }
    }
}
