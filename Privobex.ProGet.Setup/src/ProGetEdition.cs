/*
 * Names the three editions the editions page can store on installer options.
 */
using Privobex.Installer;
using Privobex.Installer.Configuration;
using Privobex.Installer.UI;

namespace Privobex.ProGet.Setup
{
    public enum ProGetEdition
    {
        Express,
        Trial,
        LicenseKey
    }
}
