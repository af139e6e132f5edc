/*
 * Holds explicit column lists for the tables whose migration needs one, and builds each column's
 * SQL Server select expression. The implicit conversion from string lets most list entries be
 * plain names. new(...) is used only where a value must be lowercased.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;

namespace Privobex.ProGet.Executions.PostgresMigrator;

public sealed class MigratedColumn(string name, bool toLower = false)
{
    /// <summary>
    /// Built with the default, case-sensitive comparer; MigrateToPostgresExecution looks tables up
    /// here by name and uses an empty list when none is found.
    /// </summary>
    public static readonly FrozenDictionary<string, ImmutableArray<MigratedColumn>> ExplicitDefinitions = new Dictionary<string, ImmutableArray<MigratedColumn>>
    {
        ["PackageNameIds"] = [
            "PackageName_Id",
            new("PackageType_Name", toLower: true),
            "PackageGroup_Name",
            "Package_Name"
        ],
        ["AssetItems"] = [
            "AssetItem_Id",
            "Feed_Id",
            "Parent_AssetItem_Id",
            "AssetItem_Name",
            "AssetItem_Size",
            "ContentType_Text",
            "SHA1Hash_Bytes",
            "Download_Count",
            "LastDownloaded_Date",
            "Modified_Date",
            "Created_Date",
            "Directory_Indicator",
            "MD5Hash_Bytes",
            "SHA256Hash_Bytes",
            "SHA512Hash_Bytes",
            "Deleted_Date",
            "CreatedBy_User_Name",
            "ModifiedBy_User_Name",
            "CacheConfiguration_XML"
        ],
        ["Feeds"] = [
            "Feed_Id",
            "Feed_Name",
            "Feed_Description",
            "Active_Indicator",
            "Cache_Connectors_Indicator",
            "DropPath_Text",
            "FeedPathOverride_Text",
            "FeedType_Name",
            "PackageStoreConfiguration_Xml",
            "LastSync_Date",
            "FeedConfiguration_Xml",
            "ReplicationConfiguration_Xml",
            "FeedState_Number",
            "FeedGroup_Id",
            "LastPackageUpdate_Date",
            "LastPolicyUpdate_Date",
            "AllowNoncompliant_Indicator"
        ],
        ["Connectors"] = [
            "Connector_Id",
            "Connector_Name",
            "Connector_Url",
            "FeedType_Name",
            "ConnectorConfiguration_Xml"
        ],
    }.ToFrozenDictionary();

    public string Name { get; } = name;
    public bool ToLower { get; } = toLower;

    /// <summary>
    /// Lets collection expressions mix plain strings with new(...) entries of the same element
    /// type.
    /// </summary>
    public static implicit operator MigratedColumn(string name) => new(name);

    /// <summary>
    /// Example: PackageType_Name with ToLower gives "[PackageType_Name] =
    /// LOWER([PackageType_Name])". As a SELECT item, that T-SQL alias = expression form keeps the
    /// column name while lowercasing its value; other columns give just "[Name]".
    /// </summary>
    public string GetEscapedSqlServerName()
    {
        var name = "[" + this.Name + "]";

        if (this.ToLower)
            name = name + " = LOWER(" + name + ")";

        return name;
    }
}
