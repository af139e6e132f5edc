// Stands in for Privobex.Installer.MsiParameterAttribute from the maker's installer framework:
// marks a settings property that is passed to the product's MSI package as a public property.
using System;

namespace Privobex.Installer
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class MsiParameterAttribute : Attribute
    {
        public MsiParameterAttribute(string name) => this.Name = name;

        public string Name { get; }
    }
}
