/*
 * Base for ProGet task runners; they run only on the primary node.
 */
using Privobex.Diagnostics;

namespace Privobex.ProGet.Service;

public abstract class ProGetTaskRunner : TaskRunnerWithLoupe
{
    public override bool ExecuteOnlyWhenPrimary => true;
}
