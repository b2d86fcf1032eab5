using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace ZaltaTra
{
    /// <summary>
    /// A custom serializable list of directories
    /// </summary>
    [Serializable]
    public class DirectoriesList
    {
        /// <summary>
        /// Initializes a new instance of the DirectoriesList class.
        /// </summary>
        public DirectoriesList() { }

        /// <summary>
        /// Gets or sets the directories in the list
        /// </summary>
        public List<Directory> Directories { get; set; }
    }

    /// <summary>
    /// A custom serializable Directory class
    /// </summary>
    [Serializable]
    public class Directory
    {
        /// <summary>
        /// Initializes a new instance of the Directory class.
        /// </summary>
        public Directory() { }

        /// <summary>
        /// Gets or sets the path to the directory to watch
        /// </summary>
        [XmlAttribute]
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the endpoint to send every ne wfile to
        /// </summary>
        [XmlAttribute]
        public string Destination { get; set; }

        /// <summary>
        /// Gets or sets the UploadType GenericFileUpload/CCDUploads
        /// </summary>
        [XmlAttribute]
        public string UploadType { get; set; }

        /// <summary>
        /// Gets or sets the number of times to attempt to open the file before throwing a timeout exception
        /// </summary>
        [XmlAttribute]
        public string RetryCount { get; set; }

        /// <summary>
        /// Gets or sets the number in ms to sleep before attempting to retry opening the files.
        /// </summary>
        [XmlAttribute]
        public string RetrySleep { get; set; }

        /// <summary>
        /// Gets or sets the number of days to cleanup files
        /// </summary>
        [XmlAttribute]
        public string DeleteAge { get; set; }

        /// <summary>
        /// Gets or sets the archive path
        /// </summary>
        [XmlAttribute]
        public string ArchivePath { get; set; }

        /// <summary>
        /// Gets or sets the number of days to archive files
        /// </summary>
        [XmlAttribute]
        public string ArchiveAge { get; set; }

        /// <summary>
        /// Gets or sets the fullpath to the log file
        /// </summary>
        [XmlAttribute]
        public string LogFileName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether files should be deleted from the folder after the have been uploaded
        /// </summary>
        [XmlAttribute]
        public string DeleteOnUpload { get; set; }

        /// <summary>
        /// Gets or sets the list of email triggers
        /// </summary>
        [XmlAttribute]
        public string EmailTriggers { get; set; }

        /// <summary>
        /// Gets or sets ; deliniated list of emails to notify
        /// </summary>
        [XmlAttribute]
        public string EmailAddresses { get; set; }

        /// <summary>
        /// Gets or sets the number of hours of no files to trigger an email notification 
        /// </summary>
        [XmlAttribute]
        public string NoFileAlertTime { get; set; }
    }
}
