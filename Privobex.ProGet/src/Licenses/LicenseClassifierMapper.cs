#nullable enable

namespace Privobex.ProGet.Licenses;

/// <summary>
/// Reads a license from Python package metadata that has no license expression or file: the
/// "License :: ..." trove classifiers are mapped to SPDX codes, else the free-text License field is
/// taken as the code.
/// </summary>
public static class LicenseClassifierMapper
{
    /// <summary>
    /// The last part of a license classifier ("License :: OSI Approved :: MIT License") and its
    /// SPDX code.
    /// </summary>
    private static readonly Dictionary<string, string> SpdxByClassifier = new(StringComparer.OrdinalIgnoreCase)
    {
        ["MIT License"] = "MIT",
        ["Apache Software License"] = "Apache-2.0",
        ["BSD License"] = "BSD-3-Clause",
        ["ISC License (ISCL)"] = "ISC",
        ["Python Software Foundation License"] = "PSF-2.0",
        ["Mozilla Public License 2.0 (MPL 2.0)"] = "MPL-2.0",
        ["GNU General Public License v2 (GPLv2)"] = "GPL-2.0-only",
        ["GNU General Public License v2 or later (GPLv2+)"] = "GPL-2.0-or-later",
        ["GNU General Public License v3 (GPLv3)"] = "GPL-3.0-only",
        ["GNU General Public License v3 or later (GPLv3+)"] = "GPL-3.0-or-later",
        ["GNU Lesser General Public License v2 (LGPLv2)"] = "LGPL-2.0-only",
        ["GNU Lesser General Public License v2 or later (LGPLv2+)"] = "LGPL-2.0-or-later",
        ["GNU Lesser General Public License v3 (LGPLv3)"] = "LGPL-3.0-only",
        ["GNU Lesser General Public License v3 or later (LGPLv3+)"] = "LGPL-3.0-or-later",
        ["GNU Affero General Public License v3"] = "AGPL-3.0-only",
        ["GNU Affero General Public License v3 or later (AGPLv3+)"] = "AGPL-3.0-or-later",
        ["Eclipse Public License 2.0 (EPL-2.0)"] = "EPL-2.0",
        ["Boost Software License 1.0 (BSL-1.0)"] = "BSL-1.0",
        ["The Unlicense (Unlicense)"] = "Unlicense",
        ["zlib/libpng License"] = "Zlib",
        ["CC0 1.0 Universal (CC0 1.0) Public Domain Dedication"] = "CC0-1.0"
    };

    public static PackageLicenseDeclaration GetPyPiLicenseDeclaration(IEnumerable<string> classifiers, string? license)
    {
        var codes = classifiers
            .Where(c => c.StartsWith("License ::", StringComparison.OrdinalIgnoreCase))
            .Select(c => SpdxByClassifier.GetValueOrDefault(c[(c.LastIndexOf("::", StringComparison.Ordinal) + 2)..].Trim()))
            .OfType<string>()
            .Distinct()
            .ToArray();

        if (codes.Length > 0)
            return new PackageLicenseDeclaration.Spdx(codes);

        // The License field is free text; only a one-line value can be a license code.
        if (!string.IsNullOrWhiteSpace(license) && !license.Contains('\n'))
            return new PackageLicenseDeclaration.Spdx(license.Trim());

        return new PackageLicenseDeclaration.None();
    }
}
