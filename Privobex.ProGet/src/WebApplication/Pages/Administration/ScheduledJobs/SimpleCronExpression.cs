/*
 * Parses a Quartz cron expression into a simple daily, weekly or monthly shape, or marks it as
 * custom, and turns that shape into readable text. The static builders compose cron text from a
 * time of day plus days and pass it through the same constructor, so built and stored expressions
 * are classified by the same rules. GetNextRunTime asks Quartz for the next fire time after now.
 */
using System.Text.RegularExpressions;
using Quartz;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ScheduledJobs;

internal struct SimpleCronExpression
{
    /// <summary>
    /// Maps three-letter uppercase codes to day names, for example "MON" to "Monday". It is used
    /// both to check weekly day-of-week tokens and to turn them back into names.
    /// </summary>
    private static readonly Dictionary<string, string> dayCodes = new string[] { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" }.ToDictionary(k => k.Substring(0, 3).ToUpper());

    public string CronExpressionValue { get; }
    public bool IsValid { get; }
    public SimpleCronExpressionType? ScheduleType { get; }
    public int? DayOfMonth { get; }
    public IEnumerable<string> Weekdays { get; }
    public TimeSpan? TimeFromMidnight { get; }

    /// <summary>
    /// Quartz orders its fields seconds, minutes, hours, so 02:30:00 becomes "0 30 2".
    /// </summary>
    private static string cronTime(TimeSpan t) => $"{t.Seconds} {t.Minutes} {t.Hours}";

    public static SimpleCronExpression BuildDaily(TimeSpan timeFromMidnight)
    {
        return new SimpleCronExpression(cronTime(timeFromMidnight) + " ? * * *");
    }
    public static SimpleCronExpression BuildWeekly(TimeSpan timeFromMidnight, IEnumerable<DayOfWeek> daysofWeek)
    {
        // The first three letters of each DayOfWeek name, uppercased, match the dayCodes keys, so
        // Monday and Friday give "MON,FRI". An empty list falls back to "*".
        string days = string.Join(",", daysofWeek.Select(d => d.ToString().Substring(0, 3).ToUpper()));
        days = AH.CoalesceString(days, "*");

        var hour = cronTime(timeFromMidnight);

        return new SimpleCronExpression(hour + " ? * " + days + " *");
    }
    public static SimpleCronExpression BuildMonthly(TimeSpan timeFromMidnight, int dayOfMon)
    {
        var hour = cronTime(timeFromMidnight);

        // Quartz does not accept both day fields at once, so day-of-week is "?"; day 15 at 02:30
        // gives "0 30 2 15 * ? *".
        return new SimpleCronExpression($"{hour} {dayOfMon} * ? *");
    }

    /// <summary>
    /// Every property is set to a default first, so an invalid expression returns early with
    /// ScheduleType null and IsValid false.
    /// </summary>
    public SimpleCronExpression(string chronExpression)
    {
        this.CronExpressionValue = chronExpression;

        this.ScheduleType = null;
        this.DayOfMonth = null;
        this.Weekdays = [];
        this.TimeFromMidnight = null;

        if (string.IsNullOrEmpty(chronExpression) || !CronExpression.IsValidExpression(chronExpression))
        {
            this.IsValid = false;
            return;
        }
        else
        {
            this.IsValid = true;
        }

        // Only 6 or 7 fields are classified; any other field count leaves ScheduleType null.
        string[] parts = Regex.Split(chronExpression, @"\s+");
        if (parts.Length is 6 or 7)
        {
            var second = AH.ParseInt(parts[0]);
            var minute = AH.ParseInt(parts[1]);
            var hour = AH.ParseInt(parts[2]);
            var dayOfMonth = parts[3];
            var month = parts[4];
            var dayOfWeek = parts[5].Split(',');
            var year = parts.Length == 7 ? parts[6] : "*";

            // Non-numeric time fields such as "0/5", or a specific month or year, make the
            // schedule custom.
            if ((hour == null || minute == null || second == null || year != "*" || month != "*"))
            {
                this.ScheduleType = SimpleCronExpressionType.Custom;
            }
            else if (AH.ParseInt(dayOfMonth) != null && dayOfWeek.Length == 1 && dayOfWeek[0] is "?" or "*")
            {
                this.ScheduleType = SimpleCronExpressionType.Monthly;
                this.DayOfMonth = AH.ParseInt(dayOfMonth);
            }
            else if (dayOfWeek.All(dayCodes.ContainsKey) && dayOfMonth is "?" or "*")
            {
                this.ScheduleType = SimpleCronExpressionType.Weekly;
                this.Weekdays = dayOfWeek.Select(c => dayCodes[c]).ToHashSet();
            }
            else if ((dayOfMonth is "?" or "*" && dayOfWeek.Length == 1 && dayOfWeek[0] is "*" or "?"))
            {
                this.ScheduleType = SimpleCronExpressionType.Daily;
            }
            else
            {
                this.ScheduleType = SimpleCronExpressionType.Custom;
                return;
            }

            // For every non-custom shape, hour, minute and second were parsed as numbers above, so
            // their .Value reads cannot fail.
            if (this.ScheduleType != SimpleCronExpressionType.Custom)
                this.TimeFromMidnight = new TimeSpan(hour.Value, minute.Value, second.Value);
        }
    }

    public string GetDescription()
    {
        if (!IsValid)
            return "(invalid: " + this.CronExpressionValue + ")";

        // Formats the time with the current culture's short time pattern; a missing time formats
        // as midnight.
        var timeOfDay = DateTime.Today.Add(this.TimeFromMidnight.GetValueOrDefault()).ToShortTimeString();
        var dayOfWeek = string.Join(", ", Weekdays);

        return this.ScheduleType switch
        {
            SimpleCronExpressionType.Daily => " daily at " + timeOfDay,
            SimpleCronExpressionType.Weekly => " weekly (" + dayOfWeek + ") at " + timeOfDay,
            SimpleCronExpressionType.Monthly => $" monthly (day {DayOfMonth}) at {timeOfDay}",
            SimpleCronExpressionType.Custom => " on a recurring basis (" + CronExpressionValue + ")",
            _ => $"(unknown: {ScheduleType})"
        };
    }
    /// <summary>
    /// Returns null for an invalid expression or when Quartz finds no later fire time; otherwise it
    /// returns the next fire time after now as a UTC DateTime.
    /// </summary>
    public DateTime? GetNextRunTime()
    {
        if (!this.IsValid) return null;

        var expr = new CronExpression(this.CronExpressionValue);
        var nextTime = expr.GetNextValidTimeAfter(DateTime.UtcNow);
        if (nextTime == null) return null;

        return nextTime.Value.UtcDateTime;
    }
}
