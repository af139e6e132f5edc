/*
 * Holds the data shape of a Docker image, filled from a DockerImages_Extended row.
 */
using System;
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.Feeds.Docker.Replication
{
    public sealed class JsonDockerImage
    {
        /// <summary>
        /// The parameterless constructor lets a deserializer create an empty instance and then set
        /// its properties.
        /// </summary>
        public JsonDockerImage()
        {
        }

        /// <summary>
        /// Copies five columns; Manifest shares the row's byte array reference rather than a copy
        /// of it.
        /// </summary>
        public JsonDockerImage(DockerImages_Extended img)
        {
            this.Repo = img.Repository_Name;
            this.Digest = img.Image_Digest;
            this.Published = img.Published_Date;
            this.CanonicalTag = img.Canonical_Tag_Name;
            this.Manifest = img.ManifestJson_Bytes;
        }

        public String Repo { get; set; }

        public String Digest { get; set; }

        public DateTime Published { get; set; }

        public String CanonicalTag { get; set; }

        public Byte[] Manifest { get; set; }
    }
}
