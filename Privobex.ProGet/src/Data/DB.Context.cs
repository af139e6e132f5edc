using Privobex.Data;

namespace Privobex.ProGet.Data;

public static partial class DB
{
	public sealed partial class Context : ProGetDatabaseContext
	{
	}
}
