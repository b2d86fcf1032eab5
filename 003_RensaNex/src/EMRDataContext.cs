/*
 * Maps three tables of the EMR database for LINQ to SQL: OutMessages, OutboundDestinations and
 * SvrSettings. Each attributed property maps to the column of the same name. A context is built
 * from a connection string, and its table properties are what queries and inserts go through.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace RensaNex
{
    /// <summary>
    /// The EMR database's out-message tables (schema: EMR.sql).
    /// </summary>
    public class EMRDataContext : DataContext
    {
        public EMRDataContext(string connection)
            : base(connection)
        {
        }

        /// <summary>
        /// GetTable returns the same Table instance each time for the same context, so calling the
        /// property repeatedly is cheap.
        /// </summary>
        public Table<OutMessage> OutMessages => GetTable<OutMessage>();

        public Table<OutboundDestination> OutboundDestinations => GetTable<OutboundDestination>();

        public Table<SvrSetting> SvrSettings => GetTable<SvrSetting>();
    }

    [Table(Name = "dbo.OutMessages")]
    public class OutMessage
    {
        /// <summary>
        /// The database assigns this key; after SubmitChanges inserts a row, LINQ to SQL writes the
        /// new value back into the object.
        /// </summary>
        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int OutMessageID { get; set; }

        [Column]
        public DateTime Created { get; set; }

        [Column]
        public string Destination { get; set; }

        [Column]
        public string FileName { get; set; }

        [Column]
        public string Parameters { get; set; }

        [Column]
        public string Path { get; set; }

        [Column]
        public byte[] Raw { get; set; }

        [Column]
        public string ReferenceID { get; set; }

        [Column]
        public string ReturnMessage { get; set; }

        /// <summary>
        /// Nullable, so a NULL in the column reads as null.
        /// </summary>
        [Column]
        public DateTime? Sent { get; set; }

        [Column]
        public int StatusID { get; set; }

        [Column]
        public string Text { get; set; }

        [Column]
        public string Type { get; set; }
    }

    [Table(Name = "dbo.OutboundDestinations")]
    public class OutboundDestination
    {
        /// <summary>
        /// Rows are looked up and tracked by this string key.
        /// </summary>
        [Column(IsPrimaryKey = true)]
        public string Name { get; set; }

        [Column]
        public string Folder { get; set; }

        [Column]
        public int? GroupID { get; set; }

        [Column]
        public string Method { get; set; }

        [Column]
        public string Password { get; set; }

        /// <summary>
        /// Nullable to match the FTP helpers, where a null port means the protocol's default.
        /// </summary>
        [Column]
        public int? Port { get; set; }

        [Column]
        public string Server { get; set; }

        [Column]
        public int StatusID { get; set; }

        [Column]
        public string URL { get; set; }

        [Column]
        public string UserName { get; set; }
    }

    [Table(Name = "dbo.SvrSettings")]
    public class SvrSetting
    {
        /// <summary>
        /// Each setting is identified by its name.
        /// </summary>
        [Column(IsPrimaryKey = true)]
        public string Name { get; set; }

        [Column]
        public string Value { get; set; }

        [Column]
        public int StatusID { get; set; }
    }
}
