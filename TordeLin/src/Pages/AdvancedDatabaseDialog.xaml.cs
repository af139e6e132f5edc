/*
 * Lets the user pick one of four database setups and, for the two connection-string setups, type a
 * connection string. The constructor preselects the option that matches the current install
 * settings and copies their connection string into the text box. The caller reads Mode and
 * ConnectionString after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using TordeLin.Data;
using TordeLin.Properties;

namespace TordeLin.Pages;

/// <summary>
/// Interaction logic for AdvancedDatabaseDialog.xaml
/// </summary>
public partial class AdvancedDatabaseDialog : Window
{
    /// <summary>
    /// Holds wrapped values rather than raw enum members so the combo box shows each entry's
    /// ToString label; the implicit conversion builds each element.
    /// </summary>
    public static readonly DatabaseOptionValue[] OptionValues = [
        DatabaseOption.Embedded,
        DatabaseOption.PostgresConnectionString,
        DatabaseOption.InstallSqlExpress,
        DatabaseOption.SqlServerConnectionString
    ];

    public AdvancedDatabaseDialog()
    {
        this.InitializeComponent();

        // Maps the saved flags to an option. UsePostgres with EmbeddedPostgres gives Embedded, and
        // UsePostgres alone gives a Postgres connection string. Otherwise InstallSqlExpress picks
        // the install option, and anything else, including missing settings, falls back to a SQL
        // Server connection string. For example, (false, true, false) ends in
        // SqlServerConnectionString because EmbeddedPostgres is ignored once UsePostgres is false.
        this.modeSelect.SelectedValue = (DatabaseOptionValue)(InstallSettings.Instance is { } s
            ? (s.UsePostgres, s.EmbeddedPostgres, s.InstallSqlExpress) switch
            {
                (true, true, _) => DatabaseOption.Embedded,
                (true, false, _) => DatabaseOption.PostgresConnectionString,
                (false, _, true) => DatabaseOption.InstallSqlExpress,
                _ => DatabaseOption.SqlServerConnectionString
            }
            : DatabaseOption.SqlServerConnectionString);

        this.connectionString.Text = InstallSettings.Instance.ConnectionString;
    }

    /// <summary>
    /// Casts the selected item directly, so it expects a selection to be present.
    /// </summary>
    public DatabaseOption Mode => ((DatabaseOptionValue)this.modeSelect.SelectedValue).Value;
    public string? ConnectionString => this.connectionString.Text;

    private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (this.modeSelect.SelectedValue is DatabaseOptionValue val)
        {
            // The connection string box is shown only for the two options that take a
            // user-supplied string and is collapsed for the rest.
            this.connectionStringPanel.Visibility = val.Value is DatabaseOption.PostgresConnectionString or DatabaseOption.SqlServerConnectionString ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void OKButton_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = true;
        this.Close();
    }

    public enum DatabaseOption
    {
        Embedded,
        PostgresConnectionString = 1,
        InstallSqlExpress = 2,
        SqlServerConnectionString = 3
    }

    /// <summary>
    /// Wraps an option so the combo box can show readable text; ToString gives each option's label
    /// and an empty string for any value outside the four.
    /// </summary>
    public readonly struct DatabaseOptionValue(DatabaseOption option)
    {
        public static implicit operator DatabaseOptionValue(DatabaseOption o) => new(o);
        public DatabaseOption Value { get; } = option;
        public override string ToString()
        {
            return this.Value switch
            {
                DatabaseOption.Embedded => "Embedded (Recommended)",
                DatabaseOption.PostgresConnectionString => "Specify PrivobexDB Connection String",
                DatabaseOption.InstallSqlExpress => "(Legacy) Install Privobex Instance of SQL Server",
                DatabaseOption.SqlServerConnectionString => "(Legacy) Specify SQL Server Connection String",
                _ => string.Empty
            };
        }
    }
}
