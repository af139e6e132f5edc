/*
 * Holds the data shape of a Docker tag, filled from a DockerRepositoryTags_Extended row, with a
 * parameterless constructor for deserializers.
 */
using System;
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.Feeds.Docker.Replication
{
    public sealed class JsonDockerTag
    {
        public JsonDockerTag()
        {
        }

        /// <summary>
        /// Links the tag to its repository by name and to its image by digest, rather than by
        /// database ids.
        /// </summary>
        public JsonDockerTag(DockerRepositoryTags_Extended tag)
        {
            this.Name = tag.Tag_Name;
            this.Repo = tag.Repository_Name;
            this.Digest = tag.Image_Digest;
            this.Created = tag.Created_Date;
            this.Comments = tag.Comments_Text;
        }

        public String Name { get; set; }

        public String Repo { get; set; }

        public String Digest { get; set; }

        public DateTime? Created { get; set; }

        public String Comments { get; set; }
    }
}
