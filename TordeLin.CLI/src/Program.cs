/*
 * Implements a console tool that installs, upgrades, uninstalls and lists known products,
 * dispatching on the first command-line word. Install and uninstall parse a "product[:version]"
 * argument, refresh the shared InstalledApps state, and then choose between the installed and
 * available product lists. An already-installed product takes the upgrade path through
 * ProductUpgrader, and anything else uses ProductInstaller. Extra "--name=value" options are
 * stored on the installer before it runs, and progress is echoed through a PropertyChanged
 * handler. Exit codes are 0 for success or nothing to do, 1 for no arguments, and -1 for any
 * error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TordeLin.Data;
using TordeLin.Installer;
using Privobex.UPack;

namespace TordeLin.CLI;

public static partial class Program
{
    /// <summary>
    /// Returns the process exit code. An empty argument list gives 1, while an unknown command
    /// gives -1 after printing usage.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        if (args.Length == 0)
        {
            Usage();
            return 1;
        }

        // Only the command word is matched case-insensitively, and each handler receives the full
        // args array and indexes past it.
        switch (args[0].ToLowerInvariant())
        {
            case "install":
                return await Install(args);

            case "uninstall":
                return await Uninstall(args);

            case "list":
                return await List();

            case "help":
                return Help(args.Length > 1 ? args[1] : null);

            default:
                // Reported like an unknown help topic.
                Console.Error.WriteLine("Unrecognized command: " + args[0]);
                Usage();
                return -1;
        }
    }

    /// <summary>
    /// Picks the upgrade path when the product is already installed, otherwise the fresh-install
    /// path. Both paths resolve a default version, check it against the product's AllVersions,
    /// apply the extra options and run the installer.
    /// </summary>
    private static async Task<int> Install(string[] args)
    {
        // ParseProduct has already printed the reason whenever it returns a null product.
        var (product, version) = ParseProduct(args.Length > 1 ? args[1] : null);
        if (product == null)
            return -1;

        Console.WriteLine("Gathering package information...");
        var installedApps = InstalledApps.Instance;
        await installedApps.RefreshAsync();
        var alreadyInstalled = installedApps.Installed.FirstOrDefault(p => p.Product == product);
        if (alreadyInstalled != null)
        {
            if (version == null)
                version = alreadyInstalled.AllVersions.Where(v => string.IsNullOrEmpty(v.Prerelease) && v >= alreadyInstalled.InstalledVersion).Max();

            // Max over an empty sequence of this reference type yields null, so this catches the
            // case with no stable candidate.
            if (version == null)
            {
                Console.Error.WriteLine("There is no newer stable version available. Specify a specific version to install a prerelease version.");
                return -1;
            }
            else if (alreadyInstalled.InstalledVersion == version)
            {
                Console.WriteLine($"{product.Name} {version} is already installed.");
                return 0;
            }

            // An explicit version is only checked for presence in the repository, not compared
            // with the installed version.
            if (!alreadyInstalled.AllVersions.Contains(version))
            {
                Console.Error.WriteLine($"{product.Name} {version} is not available in the configured repository.");
                return -1;
            }

            alreadyInstalled.VersionToInstall = version;
            // The product is recorded in the shared InstallSettings singleton before the upgrader
            // is created and run.
            InstallSettings.Instance.ProductToUpgrade = alreadyInstalled;
            var upgrader = new ProductUpgrader(alreadyInstalled);
            upgrader.PropertyChanged += ProductInstaller_PropertyChanged;
            // The upgrader is passed where a ProductInstaller is expected. Everything after the
            // product argument must be a valid option, or nothing is installed.
            if (!ProcessArgs(upgrader, args.Skip(2)))
                return -1;

            // This SQL Server check exists only on the upgrade path; fresh installs below do not
            // perform it.
            if (alreadyInstalled.IncompatibleSqlServer)
            {
                Console.Error.WriteLine("SQL Server 2008 or newer is required. Please upgrade your SQL Server instance before upgrading " + alreadyInstalled.Name + ".");
                return -1;
            }

            var result = await upgrader.InstallAsync();
            if (result.Succeeded)
            {
                Console.WriteLine($"{product.Name} {version} installed.");
                return 0;
            }
            else
            {
                Console.Error.WriteLine($"{product.Name} {version} installation failed.");
                return -1;
            }
        }

        var installableProduct = installedApps.Available.FirstOrDefault(p => p.Product == product);
        if (installableProduct == null)
        {
            Console.Error.WriteLine("No versions of " + product.Name + " are available in the configured repository.");
            return -1;
        }
        else if (version == null)
        {
            // Prerelease versions are never chosen automatically; the user must name one
            // explicitly.
            version = installableProduct.AllVersions.Where(v => string.IsNullOrEmpty(v.Prerelease)).Max();
            if (version == null)
            {
                Console.Error.WriteLine("There are no stable versions available. Specify a specific version to install a prerelease version.");
                return -1;
            }
        }

        if (!installableProduct.AllVersions.Contains(version))
        {
            Console.Error.WriteLine($"{product.Name} {version} is not available in the configured repository.");
            return -1;
        }

        installableProduct.VersionToInstall = version;
        InstallSettings.Instance.ProductToInstall = installableProduct;
        var installer = new ProductInstaller(installableProduct);
        installer.PropertyChanged += ProductInstaller_PropertyChanged;
        if (!ProcessArgs(installer, args.Skip(2)))
            return -1;

        var r = await installer.InstallAsync();
        if (r.Succeeded)
        {
            Console.WriteLine($"{product.Name} {version} installed.");
            return 0;
        }
        else
        {
            Console.Error.WriteLine($"{product.Name} {version} installation failed.");
            return -1;
        }
    }

    private static async Task<int> Uninstall(string[] args)
    {
        // The check on both values comes before the null-product check. A version was only parsed
        // when a product name was recognised, so "product:1.0" is rejected with its own message.
        var (product, version) = ParseProduct(args.Length > 1 ? args[1] : null);
        if (product != null && version != null)
        {
            Console.Error.WriteLine("Invalid argument: version should not be specified with uninstall command.");
            return -1;
        }

        if (product == null)
            return -1;

        Console.WriteLine("Gathering package information...");
        var installedApps = InstalledApps.Instance;
        await installedApps.RefreshAsync();
        var alreadyInstalled = installedApps.Installed.FirstOrDefault(p => p.Product == product);
        // A product that is not installed counts as success, so the exit code is 0.
        if (alreadyInstalled == null)
        {
            Console.WriteLine(product.Name + " is not installed.");
            return 0;
        }

        Console.WriteLine($"Uninstalling {product.Name} {alreadyInstalled.InstalledVersion}...");

        // The uninstall is requested by the installed entry's Name rather than by the
        // KnownProduct, and the returned object is then awaited for its outcome.
        var uninstaller = await Configuration.Romp.UninstallAsync(alreadyInstalled.Name);
        var result = await uninstaller.WaitAsync();
        if (result.Succeeded)
        {
            Console.WriteLine($"{product.Name} {alreadyInstalled.InstalledVersion} uninstalled.");
            return 0;
        }
        else
        {
            Console.Error.WriteLine($"{product.Name} {alreadyInstalled.InstalledVersion} uninstallation failed.");
            return -1;
        }
    }

    /// <summary>
    /// Always returns 0 and prints the installed and available sections even when they are empty.
    /// </summary>
    private static async Task<int> List()
    {
        Console.WriteLine("Gathering package information...");
        var installedApps = InstalledApps.Instance;
        await installedApps.RefreshAsync();

        Console.WriteLine("Installed:");
        if (installedApps.AnyInstalled)
        {
            foreach (var product in installedApps.Installed)
            {
                Console.WriteLine($"  {product.Name} {product.InstalledVersion}");
            }
        }
        else
        {
            Console.WriteLine("  (nothing installed)");
        }

        Console.WriteLine("Available:");
        if (installedApps.AnyAvailable)
        {
            foreach (var product in installedApps.Available)
            {
                // Available entries show VersionToInstall, not InstalledVersion.
                Console.WriteLine($"  {product.Name} {product.VersionToInstall}");
            }
        }
        else
        {
            Console.WriteLine("  (nothing available)");
        }

        return 0;
    }

    /// <summary>
    /// A missing or empty topic prints general usage and returns 0. Known topics print their
    /// syntax, and unknown ones return -1 like an unknown command.
    /// </summary>
    private static int Help(string? command)
    {
        if (string.IsNullOrEmpty(command))
        {
            Usage();
            return 0;
        }

        switch (command.ToLowerInvariant())
        {
            case "install":
                Console.WriteLine("Usage: hub.exe install <product>[:version] [--arg=value]...");
                break;

            case "uninstall":
                Console.WriteLine("Usage: hub.exe uninstall <product>");
                break;

            case "list":
                Console.WriteLine("Usage: hub.exe list");
                break;

            case "help":
                Console.WriteLine("Usage: hub.exe help [command]");
                Console.WriteLine("Displays help for this tool generally or any specific command.");
                break;

            default:
                Console.Error.WriteLine("Unrecognized command: " + command);
                Usage();
                return -1;
        }

        return 0;
    }

    private static void Usage()
    {
        Console.WriteLine("Usage: hub.exe <command>");
        Console.WriteLine("Commands:");
        Console.WriteLine("  install");
        Console.WriteLine("  uninstall");
        Console.WriteLine("  list");
        Console.WriteLine("  help");
        Console.WriteLine();

        Console.WriteLine("Products:");
        // The product list comes from KnownProduct.AllProducts, the same list ParseProduct matches
        // names against.
        foreach (var p in KnownProduct.AllProducts)
        {
            Console.WriteLine("  " + p.Name);
        }
        Console.WriteLine();

        Console.WriteLine("For information about a specific operation, use the \"help\" command:");
        Console.WriteLine("  hub.exe help install");
    }

    /// <summary>
    /// Returns (null, null) after printing an error for blank input, an unknown name or an
    /// unparsable version. A valid name without a version returns a null version, which callers
    /// treat as "pick the latest stable".
    /// </summary>
    private static (KnownProduct product, UniversalPackageVersion version) ParseProduct(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            Console.Error.WriteLine("Missing <product> argument.");
            return (null, null);
        }

        // The input is split at the first colon only. " Name : 1.2.3 " gives "Name" and "1.2.3",
        // while "Name:1:2" keeps "1:2" as the version text and fails parsing.
        var pv = s.Trim().Split(':', 2);
        string? name = pv[0].Trim();
        string? v = null;
        if (pv.Length > 1)
            v = pv[1].Trim();

        var prod = KnownProduct.AllProducts.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (prod == null)
        {
            Console.Error.WriteLine("Unknown product: " + name);
            return (null, null);
        }

        UniversalPackageVersion? version = null;
        // A trailing colon with nothing after it ("Name:") leaves the version null, the same as
        // giving no version.
        if (!string.IsNullOrWhiteSpace(v))
        {
            if (!WrappedVersion.TryParse(v, out var wv))
            {
                Console.Error.WriteLine("Invalid version specification: " + v);
                return (null, null);
            }

            // A WrappedVersion result is assigned to UniversalPackageVersion here, so a conversion
            // between the two types must exist.
            version = wv;
        }

        return (prod, version);
    }

    /// <summary>
    /// Stores each option under its name in AdditionalArguments and stops at the first malformed
    /// one. Options accepted before that point stay stored, but the caller aborts anyway.
    /// </summary>
    private static bool ProcessArgs(ProductInstaller installer, IEnumerable<string> args)
    {
        foreach (var a in args)
        {
            var m = OptionRegex().Match(a);
            if (!m.Success)
            {
                Console.Error.WriteLine("Invalid argument: " + a);
                return false;
            }

            // Because names cannot contain '=', "--a=b=c" stores key "a" with value "b=c".
            installer.AdditionalArguments[m.Groups[1].Value] = m.Groups[2].Value;
        }

        return true;
    }

    /// <summary>
    /// Shared by the installer and the upgrader. It echoes only non-blank CurrentOperation changes
    /// and ignores every other property.
    /// </summary>
    private static void ProductInstaller_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "CurrentOperation")
        {
            if (sender is ProductInstaller installer && !string.IsNullOrWhiteSpace(installer.CurrentOperation))
            {
                Console.WriteLine(installer.CurrentOperation);
            }
        }
    }

    /// <summary>
    /// Accepts one or two leading dashes and requires a non-empty value, so "--flag" alone fails.
    /// The groups are named "1" and "2" so that they still capture under ExplicitCapture, and
    /// ProcessArgs reads them by number.
    /// </summary>
    [GeneratedRegex("^--?(?<1>[a-zA-Z0-9]+)=(?<2>.+)$", RegexOptions.Compiled | RegexOptions.ExplicitCapture)]
    private static partial Regex OptionRegex();
}
