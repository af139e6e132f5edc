/*
 * Renders a log string as a read-only monospaced FlowDocument and colours each line by its message
 * level. Whenever LogText changes, the property callback rebuilds the whole document and assigns
 * it to the docViewer element.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace TordeLin.Pages;

/// <summary>
/// Interaction logic for LogViewer.xaml
/// </summary>
public partial class LogViewer : UserControl
{
    /// <summary>
    /// The change callback does not run for the empty-string default, so no document is built until
    /// LogText is first set.
    /// </summary>
    public static readonly DependencyProperty LogTextProperty = DependencyProperty.Register(nameof(LogText), typeof(string), typeof(LogViewer), new PropertyMetadata(string.Empty, LogTextPropertyChanged));

    public LogViewer() => this.InitializeComponent();

    public string LogText
    {
        get { return (string)GetValue(LogTextProperty); }
        set { SetValue(LogTextProperty, value); }
    }

    private static void LogTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((LogViewer)d).docViewer.Document = BuildDocument(e.NewValue?.ToString());
    }
    private static FlowDocument BuildDocument(string? logText)
    {
        // The text is split on Environment.NewLine only; on Windows a bare "\n" does not match it,
        // so "a\nb" stays one line.
        var lines = (logText ?? string.Empty).Split([Environment.NewLine], StringSplitOptions.None);
        var paragraph = new Paragraph
        {
            FontFamily = new FontFamily("Consolas, Courier New"),
            TextAlignment = TextAlignment.Left,
            FontSize = 12
        };

        // The colour carries over between lines, so a line without a level prefix, such as a
        // stack-trace line, keeps the colour of the last matched entry.
        var foreground = Brushes.DarkGray;

        foreach (var line in lines)
        {
            var match = MessageLevelRegex().Match(line);
            if (match.Success)
            {
                // An unknown upper-case prefix such as "NOTE:" keeps the previous colour.
                foreground = match.Groups[1].ValueSpan switch
                {
                    "DEBUG" => Brushes.DarkGray,
                    "INFO" => Brushes.Black,
                    "WARN" => Brushes.Brown,
                    "ERROR" => Brushes.DarkRed,
                    _ => foreground
                };
            }
            else if (line.AsSpan().Trim().StartsWith("**"))
            {
                // Lines that start with "**" after trimming are forced to black, and that black
                // carries on to the lines that follow.
                foreground = Brushes.Black;
            }

            paragraph.Inlines.Add(new Run(line) { Foreground = foreground });
            paragraph.Inlines.Add(new LineBreak());
        }

        return new FlowDocument(paragraph);
    }

    /// <summary>
    /// Matches optional leading whitespace, then upper-case letters, then a colon; for example "
    /// WARN: x" captures WARN in the explicitly numbered group 1.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<1>[A-Z]+):", RegexOptions.ExplicitCapture | RegexOptions.Compiled)]
    private static partial Regex MessageLevelRegex();
}
