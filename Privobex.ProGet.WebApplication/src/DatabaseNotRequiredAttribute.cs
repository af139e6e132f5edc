using System;

namespace Privobex.ProGet.WebApplication;

/// <summary>
/// Specifies that the type does not access the database.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
internal sealed class DatabaseNotRequiredAttribute : Attribute;
