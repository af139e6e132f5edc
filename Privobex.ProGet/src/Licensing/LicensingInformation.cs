/*
 * Answers license and edition questions for the rest of the application from the configured key
 * and its stored activation codes. Current reads the key details from MemoryCache, and only
 * rebuilds them from configuration and LicenseValidator on a miss. The edition checks build on
 * Current, either directly or through currentKey. Activation and trial requests go through the
 * nested ActivationClient, and any change to the stored codes is followed by FlushCache so the
 * next read of Current sees it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Privobex.Licensing;
using Privobex.Web;

#nullable enable
namespace Privobex.ProGet.Licensing;

public sealed class LicensingInformation
{
    private const int MaxAutoActivationAttempts = 10;
    /// <summary>
    /// This counter is shared by all callers and updated with Interlocked; nothing in this class
    /// resets it.
    /// </summary>
    private static int autoActivationAttemptCount;
    private static readonly LazyCached<ProGetLicenseKey> currentKey = new(TryGetKey);

    public static ProGetLicenseKeyDetailsFacade Current => GetLicenseInfoFromCacheIfPossible();

    /// <summary>
    /// If reading the license throws, the fallback of true makes the installation count as free or
    /// invalid rather than licensed.
    /// </summary>
    public static bool IsFreeEditionEdgeNodeOrInvalid => IsEdgeNode || Try(() => Current?.LicenseKey?.LicenseType == ProGetLicenseType.Free, true);
    public static bool IsEdgeNode => ProGetConfig.Licensing.EdgeNode;
    public static bool IsEdgeNodeOrEnterprise => IsEdgeNode || IsEnterpriseEdition;
    public static bool IsFreeEditionOrInvalid => Try(() => Current?.LicenseKey?.LicenseType == ProGetLicenseType.Free, true);
    public static bool IsReplicationInclused => IsEdgeNode || IsEnterpriseEdition;

    public static bool IsTrialEdition
    {
        get
        {
            var key = currentKey.Value;
            if (key is null)
                return false;

            return key.LicenseType == ProGetLicenseType.Trial;
        }
    }

    public static bool IsEnterpriseEdition
    {
        get
        {
            var key = currentKey.Value;
            if (key is null)
                return false;

            // Enterprise means one of three cases: a Basic key with high availability, a Trial key
            // while the enterprise-trial setting is on, or any Sandbox key.
            return (key.LicenseType == ProGetLicenseType.Basic && key.HighAvailability)
                || (key.LicenseType == ProGetLicenseType.Trial && ProGetConfig.Licensing.EnterpriseTrial)
                || key.LicenseType == ProGetLicenseType.Sandbox;
        }
    }

    public static bool IsSandboxEdition
    {
        get
        {
            var key = currentKey.Value;
            if (key is null)
                return false;

            return key.LicenseType == ProGetLicenseType.Sandbox;
        }
    }

    /// <summary>
    /// Both flags require a non-free key with the feature set, and they fall back to false if
    /// reading the license throws.
    /// </summary>
    public static bool IsFreeConnectorsInclused => Try(() => Current?.LicenseKey?.LicenseType != ProGetLicenseType.Free && (Current?.LicenseKey?.AllowFreeConnectors ?? false), false);
    public static bool IsWhitelabelingInclused => Try(() => Current?.LicenseKey?.LicenseType != ProGetLicenseType.Free && (Current?.LicenseKey?.Whitelabeling ?? false), false);
    public static bool IsLoadBalancedOnlyEdition => Try(() => Current?.LicenseKey?.LicenseType == ProGetLicenseType.Basic && (Current?.LicenseKey?.LoadBalancing ?? false), false) && !Current.LicenseKey!.HighAvailability;

    public static int? MaxEdgeNodes => ValueHelpers.NullIf(Current?.LicenseKey?.EdgeNodeServerCount, 0);
    public static bool IsHubNode => MaxEdgeNodes.HasValue;

    /// <summary>
    /// The entry is removed from both the HTTP context cache and MemoryCache, and the configuration
    /// cache is cleared first, so the next lookup rebuilds the details from fresh settings.
    /// </summary>
    public static void FlushCache()
    {
        ProGetConfig.InvalidateCache();
        AhHttpContext.Current?.Cache.Remove("ProGetLicenseKeyInfo", null);
        var cache = MemoryCache.Default;
        if (cache["ProGetLicenseKeyInfo"] != null)
            cache.Remove("ProGetLicenseKeyInfo");
    }

    public static async Task AutoActivateAsync()
    {
        // The count is checked after it is incremented, so calls 1 to 9 go ahead and the tenth
        // call and every later one return at once.
        if (Interlocked.Increment(ref autoActivationAttemptCount) >= MaxAutoActivationAttempts)
            return;

        var code = await GetActivationCodeAsync();
        SetActivationCode(code);
    }

    public static void SetActivationCode(string? code)
    {
        if (string.IsNullOrEmpty(code))
            throw new InvalidOperationException("Activation code not specified.");

        code = code.Trim();
        if (!LicenseValidator.ValidateActivationCode(code, ProGetConfig.Licensing.Key))
            throw new InvalidOperationException("Activation code is not valid.");

        // The setting holds a comma-separated list of codes; blanks and surrounding spaces are
        // dropped before the new code is compared.
        var codes = (ProGetConfig.Licensing.ActivationCode ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        if (!codes.Contains(code))
        {
            // At most five codes are kept, and the oldest is dropped first. For example, a b c d e
            // plus f becomes b c d e f. A code that is already present leaves the list unchanged,
            // but the cache is still flushed.
            while (codes.Count >= 5)
                codes.RemoveAt(0);

            codes.Add(code);
            ProGetConfig.Licensing.ActivationCode = string.Join(',', codes);
        }

        FlushCache();
    }

    /// <summary>
    /// Returns null when no activation service URL is configured. Otherwise it throws if the
    /// returned code does not validate against the key and this machine's UID.
    /// </summary>
    public static async Task<string?> GetActivationCodeAsync()
    {
        if (string.IsNullOrEmpty(ProGetConfig.ServiceUrls.LicenseActivation))
            return null;

        var machineUID = LicenseValidator.MachineUID;
        var code = await ActivationClient.GetCodeAsync(machineUID).ConfigureAwait(false);
        if (LicenseValidator.ValidateActivationCode(code, ProGetConfig.Licensing.Key, machineUID))
            return code;

        throw new InvalidOperationException("The server returned an invalid activation code.");
    }

    /// <summary>
    /// Returns null when no request URL is configured, and throws if the service response has no
    /// matching key.
    /// </summary>
    public static async Task<string?> RequestTrialKeyAsync(string email, string fullName, ProGetLicenseType edition)
    {
        if (string.IsNullOrEmpty(ProGetConfig.ServiceUrls.LicenseRequest))
            return null;

        var key = await ActivationClient.RequestKeyAsync(email, fullName, edition).ConfigureAwait(false);
        if (key != null)
            return key;

        throw new InvalidOperationException("The server returned an invalid trial key.");
    }

    /// <summary>
    /// This factory feeds currentKey and turns any failure to load the license into a null key, so
    /// the edition properties return false instead of throwing.
    /// </summary>
    private static ProGetLicenseKey? TryGetKey()
    {
        try
        {
            return Current?.LicenseKey;
        }
        catch
        {
            return null;
        }
    }

    private static TReturn Try<TReturn>(Func<TReturn> method, TReturn defaultReturn = default!)
    {
        try
        {
            return method();
        }
        catch
        {
            return defaultReturn;
        }
    }

    /// <summary>
    /// Only valid details are cached, with an absolute expiry of 30 minutes, so invalid details are
    /// rebuilt on every call until they become valid.
    /// </summary>
    private static ProGetLicenseKeyDetailsFacade GetLicenseInfoFromCacheIfPossible()
    {
        var cache = MemoryCache.Default;
        if (cache["ProGetLicenseKeyInfo"] is ProGetLicenseKeyDetailsFacade cached)
            return cached;

        var info = GetLicenseInfo();
        if (info.IsValid)
            cache.Add("ProGetLicenseKeyInfo", info, DateTimeOffset.UtcNow.AddMinutes(30));

        return info;
    }

    private static ProGetLicenseKeyDetailsFacade GetLicenseInfo()
    {
        // An edge node skips key validation entirely and gets fixed, always-valid details.
        if (ProGetConfig.Licensing.EdgeNode)
            return ProGetLicenseKeyDetailsFacade.CreateForEdgeNode();

        var key = ProGetConfig.Licensing.Key;
        var activationCodes = (ProGetConfig.Licensing.ActivationCode ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return ProGetLicenseKeyDetailsFacade.CreateFromLicenseDetails(LicenseValidator.GetProGetKeyStatus(key, activationCodes));
    }

    private static class ActivationClient
    {
        public static async Task<string> GetCodeAsync(string machineUID)
        {
            var client = SDK.CreateHttpClient();
            // The key, machine UID and the first three parts of the application version are posted
            // as form fields; the response body is returned as the code without further checks.
            using var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["licenseKey"] = ProGetConfig.Licensing.Key,
                ["machineUID"] = machineUID,
                ["releaseNumber"] = PrivobexLib.ApplicationVersion?.ToString(3) ?? string.Empty
            });

            using var response = await client.PostAsync(ProGetConfig.ServiceUrls.LicenseActivation, content).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        public static async Task<string?> RequestKeyAsync(string email, string fullName, ProGetLicenseType edition)
        {
            var client = SDK.CreateHttpClient();
            using var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["email"] = email,
                ["fullName"] = fullName,
                ["edition"] = edition == ProGetLicenseType.Free ? "Free" : "Trial",
                ["productCodesCsv"] = "PG"
            });

            using var response = await client.PostAsync(ProGetConfig.ServiceUrls.LicenseRequest, content).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            var xdoc = await XDocument.LoadAsync(stream, LoadOptions.None, default).ConfigureAwait(false);
            // Keys are indexed by productCode, ignoring case. A duplicate productCode or a missing
            // attribute makes ToDictionary throw.
            var keys = xdoc.Descendants("key").ToDictionary(k => (string)k.Attribute("productCode")!, k => (string)k, StringComparer.OrdinalIgnoreCase);
            if (keys.TryGetValue("PG", out var key))
                return key;

            return null;
        }
    }
}
