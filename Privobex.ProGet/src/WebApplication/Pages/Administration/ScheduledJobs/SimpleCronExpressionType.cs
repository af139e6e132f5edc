namespace Privobex.ProGet.WebApplication.Pages.Administration.ScheduledJobs;

/// <summary>
/// The schedule a cron expression was recognized as (see SimpleCronExpression); Custom is any
/// expression that fits none of the simple forms.
/// </summary>
public enum SimpleCronExpressionType
{
    Daily,
    Weekly,
    Monthly,
    Custom
}
