/*
 * Carries a package's listed, allow and deprecation state for JSON.
 */
namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Packages
{
    internal sealed class PackageStatus
    {
        private bool? allow;
        public bool? Listed { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.Never)]
        public bool? Allow
        {
            get => this.allow;
            set
            {
                // Setting Allow, even to null, marks AllowSpecified, so callers can tell an
                // explicit null from an absent value; Allow itself is written even when null.
                this.AllowSpecified = true;
                this.allow = value;
            }
        }
        public bool? Deprecated { get; set; }
        public string DeprecationReason { get; set; }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool AllowSpecified { get; private set; }
    }
}
