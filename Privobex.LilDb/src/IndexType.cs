/*
 * Lists the index kinds a caller can choose between; two are defined.
 */
namespace Privobex.LilDb;

public enum IndexType
{
    SortedXxHash3,

    SortedXxHash3_32
}
