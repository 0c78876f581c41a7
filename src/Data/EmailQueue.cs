/*
 * Maps one row of the EmailQueue table onto properties for DataAccessComponentBase, which builds
 * its SQL from these column attributes. With AutoGenerateGuidPK set, DBInsert fills an empty or
 * null EmailQueueId with a new GUID string before writing the row.
 */
using System;
using System.Data;

namespace Lanrator.Data
{
    /// <summary>
    /// A queued e-mail; a mail program outside this service sends the queue.
    /// </summary>
    [DataAccessTable(TableName = "EmailQueue", AutoGenerateGuidPK = true)]
    public class EmailQueue : DataAccessComponentBase
    {
        public enum EMailFormatEnum
        {
            Text = 0
        }

        /// <summary>
        /// This is the only primary key column, so DBSelectSingle, DBUpdate and DBDelete all find
        /// the row by this value.
        /// </summary>
        [DataAccessColumn(typeof(EmailQueue), "EmailQueueId", ColumnName = "EmailQueueId", ColumnType = DbType.String, IsPrimaryKeyField = true)]
        public string EmailQueueId { get; set; }

        [DataAccessColumn(typeof(EmailQueue), "SMTPTransportId", ColumnName = "SMTPTransportId", ColumnType = DbType.String)]
        public string SMTPTransportId { get; set; }

        [DataAccessColumn(typeof(EmailQueue), "Sender", ColumnName = "Sender", ColumnType = DbType.String)]
        public string Sender { get; set; }

        [DataAccessColumn(typeof(EmailQueue), "Recipients", ColumnName = "Recipients", ColumnType = DbType.String)]
        public string Recipients { get; set; }

        [DataAccessColumn(typeof(EmailQueue), "Subject", ColumnName = "Subject", ColumnType = DbType.String)]
        public string Subject { get; set; }

        [DataAccessColumn(typeof(EmailQueue), "MessageBody", ColumnName = "MessageBody", ColumnType = DbType.String)]
        public string MessageBody { get; set; }

        /// <summary>
        /// CreateCommand sends an enum value as its integer, so Text is stored as 0.
        /// </summary>
        [DataAccessColumn(typeof(EmailQueue), "MessageFormat", ColumnName = "MessageFormat", ColumnType = DbType.Int32)]
        public EMailFormatEnum MessageFormat { get; set; }
    }
}
