/*
 * Holds the data shape of a Docker repository, filled from a DockerRepositories_Extended row, with
 * a parameterless constructor for deserializers.
 */
using System;
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.Feeds.Docker.Replication
{
    public sealed class JsonDockerRepo
    {
        public JsonDockerRepo()
        {
        }

        /// <summary>
        /// The name, both descriptions, the icon URL and the modified date are copied straight from
        /// the row's columns.
        /// </summary>
        public JsonDockerRepo(DockerRepositories_Extended repo)
        {
            this.Name = repo.Repository_Name;
            this.ShortDescription = repo.ShortDescription_Text;
            this.FullDescription = repo.FullDescription_Text;
            this.IconUrl = repo.RepositoryIcon_Url;
            this.Modified = repo.Modified_Date;
        }

        public String Name { get; set; }

        public String ShortDescription { get; set; }

        public String FullDescription { get; set; }

        public String IconUrl { get; set; }

        /// <summary>
        /// This is nullable, unlike Published on the image shape, so a repository may have no
        /// modified date.
        /// </summary>
        public DateTime? Modified { get; set; }
    }
}
