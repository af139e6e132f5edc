/*
 * Exposes the API keys of the current activity to scripts as @ApiKeys. Each key becomes a map of
 * display strings. Evaluation fails when the running activity carries no API keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.ProGet.Notifiers;
namespace Privobex.ProGet.Extensions.VariableFunctions.ApiKeys;

[Description("Returns a list of API Keys in the current scope, with each API Key  " +
    "containing a \"Name\", \"LastUsedDate\", \"ExpirationDate\", \"ExpiresDays\", " +
    "and \"User\" string properties")] 
[ScriptAlias("ApiKeys")]
public sealed class ApiKeyFunction : VectorVariableFunction
{
    protected override IEnumerable EvaluateVector(IVariableFunctionContext context)
    {
        // The direct cast throws if the context isn't an ActivityDispatchContext. An activity that
        // isn't IApiKeyActivity, or one with null ApiKeys, leads to the error below.
        var apiKeys = (((ActivityDispatchContext)context).Activity as IApiKeyActivity)?.ApiKeys;

        if (apiKeys is null)
            throw new ExecutionFailureException("@ApiKeys can only be used when there is an API Key in context.");

        // An unnamed key shows as "(id=7)", and missing dates show text instead of a date.
        // ExpiresDays uses TimeSpan.Days, which truncates: expiry 36 hours ahead gives "1", and 12
        // hours past gives "0". An invalid configuration, or one with no ImpersonateUser, reports
        // "System".
        return apiKeys.Select(i => new RuntimeValue(new Dictionary<string, RuntimeValue>
        {
            ["Name"] = i.ApiKey_Name ?? $"(id={i.ApiKey_Id})",
            ["LastUsedDate"] = i.LastUsed_Date?.ToString() ?? "never used",
            ["ExpirationDate"] = i.Expiration_Date?.ToString() ?? "never expires",
            ["ExpiresDays"] = i.Expiration_Date is DateTime dt ? (dt - DateTime.Now).Days.ToString() : "never expires",
            ["User"] = !i.ApiKey_Configuration.IsValid ? "System" : i.ApiKey_Configuration.Value?.ImpersonateUser ?? "System",
        }));
    }
}
