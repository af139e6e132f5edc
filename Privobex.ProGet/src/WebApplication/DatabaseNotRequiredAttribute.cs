#nullable enable

using System;

namespace Privobex.ProGet.WebApplication;

/// <summary>
/// Indicates that a request does not require the database, and can be used during database imports.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
internal sealed class DatabaseNotRequiredAttribute : Attribute
{
}
