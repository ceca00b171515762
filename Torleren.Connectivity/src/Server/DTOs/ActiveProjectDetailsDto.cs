using System.Runtime.Serialization;

namespace Torleren.Connectivity.Server.DTOs
{
    /// <summary>Active project details DTO class.</summary>
    [DataContract]
    public class ActiveProjectDetailsDto
    {
        /// <summary>
        /// Gets or sets the name of the active project.
        /// </summary>
        /// <value>
        /// The name of the active project.
        /// </value>
        [DataMember(Name = "activeProjectName")]
        public string ActiveProjectName { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the version of the active project.
        /// </summary>
        /// <value>
        /// The version of the active project.
        /// </value>
        [DataMember(Name = "activeProjectVersion")]
        public string ActiveProjectVersion { get; set; } = string.Empty;
    }

    /// <summary>Project configuration DTO class.</summary>
    [DataContract]
    public class ProjectConfigurationDto
    {
        /// <summary>
        /// Gets or sets the project path.
        /// </summary>
        /// <value>
        /// The project path.
        /// </value>
        [DataMember]
        public string ProjectPath { get; set; }

        /// <summary>
        /// Gets or sets the name of the project.
        /// </summary>
        /// <value>
        /// The name of the project.
        /// </value>
        [DataMember]
        public string ProjectName { get; set; }

        /// <summary>
        /// Gets or sets the project version.
        /// </summary>
        /// <value>
        /// The project version.
        /// </value>
        [DataMember]
        public string ProjectVersion { get; set; }
    }
}
