using System;

namespace Privobex.ProGet.WebApplication;

/// <summary>
/// Applied to an <see cref="Privobex.Web.Pages.PrivobexPage"/> to specify a localized page title.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
public sealed class LocalizedPageTitleAttribute(string keyName) : Attribute
{
    /// <summary>
    /// Resolved once when the attribute is created, not on each read of Title.
    /// </summary>
    public LocalizedString Title { get; } = LocalizationHelpers.GetValue(keyName);
}
