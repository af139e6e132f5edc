/*
 * Holds one dependency of a Cargo package: its name, version requirement, optional target and
 * section, and the fields naming its source, such as a registry, git or path. It exposes a display
 * name and version through the IDisplayableDependency interface.
 */
namespace Privobex.ProGet.Feeds.Cargo
{
    public sealed class CargoDependency : IDisplayableDependency
    {
        public CargoDependency(
            string name,
            string version,
            bool optional = false,
            string package = null,
            string target = null,
            string section = null,
            string rename = null)
        {
            this.Name = name;
            this.Rename = rename;
            this.Version = version;
            this.Optional = optional;
            this.Package = package;
            this.Target = target;
            // The section argument is stored as Dependency. ICargoPackage groups target
            // dependencies by this value together with Target.
            this.Dependency = section;
        }

        public string Name { get; }
        public string Rename { get; }
        public string Version { get; }
        public bool Optional { get; }
        public string Package { get; }
        public string Target { get; }
        public string Dependency { get; }
        /// <summary>
        /// These init-only values are nullable, so null means the manifest did not set them.
        /// </summary>
        public bool? Workspace { get; init; }
        public bool? DefaultFeatures { get; init; }
        public string[] Features { get; init; }

        //Source to use for the dependency.
        public string Registry { get; init; }
        public string Git { get; init; }
        public string Path { get; init; }
        public string Revision { get; init; }
        public string Tag { get; init; }
        public string Branch { get; init; }


        /// <summary>
        /// For example, Name "serde", Package "serde_core" and Optional true with no Registry give
        /// "serde - serde_core (optional)". A registry adds " - " and the registry name at the end.
        /// </summary>
        public string DisplayName => (string.IsNullOrWhiteSpace(this.Package) ? this.Name : this.Name + " - " + this.Package) + (this.Optional ? " (optional)" : string.Empty) + (string.IsNullOrWhiteSpace(this.Registry) ? string.Empty : " - " + this.Registry);
        public string DisplayVersion => this.Version;
    }
}
