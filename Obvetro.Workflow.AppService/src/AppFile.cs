namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Describes one file for comparison and copying between locations, including what should
    /// happen to it at the destination.
    /// </summary>
    public class AppFile
    {
        /// <summary>
        /// File Name
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// File Extension
        /// </summary>
        public string Ext { get; set; }
        /// <summary>
        /// Full path of the file
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// Relative Path of the file
        /// </summary>
        public string RelativePath { get; set; }
        /// <summary>
        /// Base Path of the file
        /// </summary>
        public string BasePath { get; set; }
        /// <summary>
        /// what to do with the file in destination
        /// </summary>
        public FileOp Operation { get; set; }
        /// <summary>
        /// Check sum for integrity check
        /// </summary>
        public string CheckSum { get; set; }
        /// <summary>
        /// File size in bytes
        /// </summary>
        public long Size { get; set; }
        /// <summary>
        /// File created date
        /// </summary>
        public System.DateTime CreatedDate { get; set; }
        /// <summary>
        /// when was the file last modified
        /// </summary>
        public System.DateTime ModifiedDate { get; set; }
        /// <summary>
        /// Version Number
        /// </summary>
        public string Version { get; set; }
    }
}
