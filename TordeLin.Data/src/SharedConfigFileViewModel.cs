using Privobex.Configuration;

#nullable enable

namespace TordeLin.Data;

/// <summary>
/// An installed product's shared configuration file.
/// </summary>
public sealed class SharedConfigFileViewModel : ViewModel
{
    private readonly PrivobexProductConfigurationFile file;

    public SharedConfigFileViewModel(InstalledProduct product, PrivobexProductConfigurationFile file)
    {
        this.Product = product;
        this.file = file;
    }

    public InstalledProduct Product { get; }
    /// <summary>
    /// IIS hosts the product whenever the integrated web server is off.
    /// </summary>
    public bool UseIIS => !this.file.WebServerEnabled;
}
