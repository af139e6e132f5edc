/*
 * Carries two flags for a legacy package data import run.
 */
using Privobex.IO;

namespace Privobex.ProGet.Feeds;

internal sealed record ImportLegacyPackageDataContext(
    bool IgnoreFailedPackages,
    bool VerboseLogging
);
