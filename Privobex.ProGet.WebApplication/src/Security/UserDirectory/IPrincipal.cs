/*
 * Common view of a user or a group by its identifying name and the name shown to people.
 */
using System;

namespace Privobex.ProGet.WebApplication.Security.UserDirectory
{
    interface IPrincipal : IEquatable<IPrincipal>
    {
        string Name { get; }
        string DisplayName { get; }
    }
}
