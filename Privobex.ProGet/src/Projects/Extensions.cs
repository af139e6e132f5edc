/*
 * Names a CycloneDX component for display.
 */
using System;
using CycloneDX.Models;

namespace Privobex.ProGet.Projects;

public static class Extensions
{
    public static string GetFullName(this Component component)
    {
        ArgumentNullException.ThrowIfNull(component);
        // Group "org" and name "lib" give "org/lib"; a null or empty group gives just the name.
        if (string.IsNullOrEmpty(component.Group))
            return component.Name!;
        else
            return component.Group + "/" + component.Name;
    }
}
