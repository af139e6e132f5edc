/*
 * Lets the user type a SQL Server connection string or pick a local instance, which fills the text
 * box with a generated string. The caller reads ConnectionString after ShowDialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;

namespace TordeLin.Pages
{
    /// <summary>
    /// Interaction logic for ConnectionStringDialog.xaml
    /// </summary>
    public partial class ConnectionStringDialog : Window
    {
        public ConnectionStringDialog()
        {
            InitializeComponent();
        }

        public string ConnectionString
        {
            get { return this.txtConnectionString.Text; }
            set { this.txtConnectionString.Text = value; }
        }

        private void cbInstance_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var instance = (string)this.cbInstance.SelectedValue;
            if (!string.IsNullOrEmpty(instance))
            {
                // The default instance MSSQLSERVER, in any case, is addressed as plain localhost,
                // and a named instance as localhost\name. For example, SQLEXPRESS gives a data
                // source of localhost\SQLEXPRESS using Windows integrated security.
                var csb = new SqlConnectionStringBuilder
                {
                    DataSource = !string.Equals(instance, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? $"localhost\\{instance}" : "localhost",
                    IntegratedSecurity = true
                };
                this.txtConnectionString.Text = csb.ToString();
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
