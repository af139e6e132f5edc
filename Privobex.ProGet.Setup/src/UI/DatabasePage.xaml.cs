/*
 * Code-behind for a database installer page; it only loads its layout defined in XAML and adds no
 * logic of its own.
 */
using System.Windows;
using Privobex.Installer;
using Privobex.Installer.UI;

namespace Privobex.ProGet.Setup.UI
{
    /// <summary>
    /// Interaction logic for DatabasePage.xaml
    /// </summary>
    public partial class DatabasePage : InstallerPageBase
    {
        public DatabasePage()
        {
            this.InitializeComponent();
        }
    }
}
