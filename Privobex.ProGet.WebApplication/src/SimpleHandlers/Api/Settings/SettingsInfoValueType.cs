/*
 * Names the three kinds of value a settings info entry can carry: text, integer or Boolean.
 */
using System;
using System.Collections.Concurrent;
using System.Web;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Web;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Settings
{
    internal enum SettingsInfoValueType
    {
        Text,
        Integer,
        Boolean
    }
}
