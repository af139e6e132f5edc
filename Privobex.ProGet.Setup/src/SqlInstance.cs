using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;

namespace Privobex.ProGet.Setup
{
    /// <summary>
    /// Represents a SQL Server database instance.
    /// </summary>
    internal sealed class SqlInstance
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SqlInstance"/> class.
        /// </summary>
        /// <param name="instanceName">Name of the instance.</param>
        /// <param name="description">Description of the instance.</param>
        public SqlInstance(string instanceName, string description)
        {
            this.Name = instanceName;

            // Only the text before the first dash is kept, so "Express - Local" becomes "Express".
            int description2 = description.IndexOfAny(new char[] { '-' });
            if (description2 >= 0)
                description = description.Substring(0, description2);

            // Trimming drops the space left before the removed dash.
            this.Description = description.Trim();
        }

        /// <summary>
        /// Gets the name of this instance.
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// Gets the description of this instance.
        /// </summary>
        public string Description { get; private set; }
        /// <summary>
        /// Gets the default connection string for this instance.
        /// </summary>
        public string DefaultConnectionString
        {
            get
            {
                // An empty name means the default instance, giving "localhost"; a name
                // "SQLEXPRESS" gives "localhost\SQLEXPRESS". Windows authentication is always
                // used.
                return new SqlConnectionStringBuilder
                {
                    DataSource = string.IsNullOrEmpty(this.Name) ? "localhost" : ("localhost\\" + this.Name),
                    IntegratedSecurity = true
                }.ToString();
            }
        }

        /// <summary>
        /// Returns a <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
        /// </returns>
        public override string ToString()
        {
            // An unnamed instance is shown as "Default" so the list never shows a blank entry.
            string display = "Default";
            if (!string.IsNullOrEmpty(this.Name))
                display = this.Name;

            // A description that was only a dash suffix ends up empty and is left out.
            if (!string.IsNullOrEmpty(this.Description))
                return string.Format("{0} - ({1})", display, this.Description);
            else
                return display;
        }
    }
}
