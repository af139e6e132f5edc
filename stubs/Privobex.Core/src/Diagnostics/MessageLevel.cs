// Stands in for Privobex.Diagnostics.MessageLevel from the maker's core library: the severity of a
// log message. The numbers are the ones stored in the database and in the configuration
// (Diagnostics.MinimumLogLevel: 20 is Warning).
namespace Privobex.Diagnostics;

public enum MessageLevel
{
    Debug = 0,
    Information = 10,
    Warning = 20,
    Error = 30
}
