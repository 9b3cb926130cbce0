namespace RENLAREL.DTOs.Planning
{
    /// <summary>
	/// <see cref="PlanningFile"/> class represents a planning file with its related information.
    /// </summary>
    public class PlanningFile
    {
        /// <summary>
        /// Gets or sets the FactoryID.
        /// </summary>
        public string FactoryID { get; set; }

        /// <summary>
        /// Gets or sets the ProductLineID.
        /// </summary>
        public string ProductLineID { get; set; }

        /// <summary>
        /// Gets or sets the ProductID.
        /// </summary>
        public string ProductID { get; set; }

        /// <summary>
        /// Gets or sets the FileID.
        /// </summary>
        public string FileID { get; set; }

        /// <summary>
        /// Gets or sets the filename.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Gets or sets the filename with the extension.
        /// </summary>
        public string FileNameWithExtension { get; set; }

        /// <summary>
        /// Gets or sets the file extension.
        /// </summary>
        public string FileExtension { get; set; }

        /// <summary>
        /// Gets or sets the file path.
        /// </summary>
        public string Filepath { get; set; }

        /// <summary>
        /// Gets or sets the UploadedBy user.
        /// </summary>
        public string UploadedBy { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the file was uploaded.
        /// </summary>
        public DateTime UploadedAt { get; set; }

        /// <summary>
        /// Determines whether the current file is a directory or a file based on its extension.
        /// </summary>
        public bool IsDirectory => string.IsNullOrEmpty(FileExtension);
    }
}
