using System;

namespace Privobex.ProGet.WebApplication.Security;

/// <summary>
/// Skips authentication during the current request as long as the calling pages resolves to this page. This must be used with care so as to not enable additional vectors of attack.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class SkipIntegratedAuthenticationAttribute : Attribute
{
}
