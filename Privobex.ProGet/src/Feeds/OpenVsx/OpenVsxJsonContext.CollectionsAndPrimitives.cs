/*
 * Supplies System.Text.Json serialization metadata for key/value string pairs, arrays of those
 * pairs, immutable arrays of OpenVsx marketplace query and result types, immutable and nullable
 * string arrays, and the primitive types DateTime, int, long and string. Each public JsonTypeInfo
 * property reads its cached field and, on first use, asks Options.GetTypeInfo, which reaches the
 * matching Create_ method. Each Create_ method first lets a converter registered on the options at
 * runtime take over. Only when none exists does it build metadata from the serialize handlers in
 * this class. Collection handlers write their elements by calling the element type's handler
 * directly, so arrays of pairs reuse the single-pair writer.
 */
namespace Privobex.ProGet.Feeds.OpenVsx;

internal sealed partial class OpenVsxJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Describes KeyValuePair&lt;string, string&gt; as two read-only properties, Key at index 0 and
    /// Value at index 1, so the serializer can read a pair member by member without using
    /// reflection.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] KeyValuePairStringStringPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
        // Key has no converter, ignore condition or number handling of its own, so the string type
        // info and the options' defaults decide how it is read and written.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::System.Collections.Generic.KeyValuePair<string, string>),
            Converter = null,
            Getter = static (obj) => ((global::System.Collections.Generic.KeyValuePair<string, string>)obj).Key,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Key",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::System.Collections.Generic.KeyValuePair<string, string>).GetProperty("Key", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        // Each property info is built against the given options, so its converter and naming come
        // from those options rather than from fixed settings.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::System.Collections.Generic.KeyValuePair<string, string>),
            Converter = null,
            Getter = static (obj) => ((global::System.Collections.Generic.KeyValuePair<string, string>)obj).Value,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Value",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::System.Collections.Generic.KeyValuePair<string, string>).GetProperty("Value", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        // Value uses the same settings as Key, differing only in name and getter, and fills the
        // second slot of the array.
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        return properties;
    }

    /// <summary>
    /// Writes one pair directly as a JSON object using the precomputed names PropName_key and
    /// PropName_value rather than going through the property metadata above.
    /// </summary>
    private void KeyValuePairStringStringSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.KeyValuePair<string, string> value)
    {
        writer.WriteStartObject();
        string? Key = value.Key;
        // A null member is left out of the output entirely rather than written as JSON null; for
        // example the pair ("a", null) becomes {"key":"a"} if PropName_key holds "key", and (null,
        // null) becomes {}.
        if (Key != null)
        {
            writer.WriteString(PropName_key, Key);
        }
        string? Value = value.Value;
        if (Value != null)
        {
            writer.WriteString(PropName_value, Value);
        }

        // The object is always closed, even when both members were skipped, so the writer's
        // nesting stays balanced for the caller.
        writer.WriteEndObject();
    }

    /// <summary>
    /// Lists the KeyValuePair constructor parameters in order so a pair can be read from JSON by
    /// collecting key and value first and then calling the two-argument constructor.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] KeyValuePairStringStringCtorParamInit()
    {
        return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Position 0 means the JSON value matched to "key" becomes the first constructor
                // argument.
                Name = "key",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Both parameters accept null and have no default, so an absent member reaches the
                // constructor as null.
                Name = "value",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
        };
    }

    /// <summary>
    /// Defines how type-level metadata is resolved for <see cref="global::System.Collections.Generic.KeyValuePair{String,String}"/>[].
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.KeyValuePair<string, string>[]> KeyValuePairStringStringArray
    {
        // On first read the type info is resolved through Options rather than built here, so a
        // runtime converter or another resolver on the options is respected; the result is cached
        // in the field for later reads.
        get => _KeyValuePairStringStringArray ?? (_KeyValuePairStringStringArray = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.KeyValuePair<string, string>[]>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.KeyValuePair<string, string>[])));
    }

    /// <summary>
    /// Builds metadata for an array of pairs; the array is described as a collection whose elements
    /// use the pair metadata.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.KeyValuePair<string, string>[]> Create_KeyValuePairStringStringArray(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.KeyValuePair<string, string>[]> info;
        // When the options carry a converter for this array type, that converter's info is used
        // and the collection description below is skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.KeyValuePair<string, string>[]>(options, out info))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.KeyValuePair<string, string>[]> collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.KeyValuePair<string, string>[]>
            {
                // No object creator is given because the array is assembled by the library from
                // the elements it reads, not filled after construction.
                ObjectCreator = null,
                SerializeHandler = KeyValuePairStringStringArraySerializeHandler,
            };

            // CreateArrayInfo ties the element type to the pair metadata, and the serialize
            // handler given above lets writing skip per-element converter calls.
            info = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::System.Collections.Generic.KeyValuePair<string, string>>(options, collectionInfo);
            info.NumberHandling = null;
        }

        // The context marks itself as the source of the info in both branches, including when a
        // runtime converter was chosen.
        info.OriginatingResolver = this;
        return info;
    }

    /// <summary>
    /// A null array writes JSON null; otherwise each pair is written in index order between array
    /// brackets.
    /// </summary>
    private void KeyValuePairStringStringArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.KeyValuePair<string, string>[]? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        // Elements are structs, so there is no per-element null check; null members inside a pair
        // are handled by the pair writer.
        for (int i = 0; i < value.Length; i++)
        {
            KeyValuePairStringStringSerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// Defines how type-level metadata is resolved for <see cref="global::System.Collections.Immutable.ImmutableArray{MarketplaceExtensionQueryCriteria}"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria>> ImmutableArrayMarketplaceExtensionQueryCriteria
    {
        // Cached on first read in the same way as the other properties, resolving
        // ImmutableArray<MarketplaceExtensionQueryCriteria> through Options.
        get => _ImmutableArrayMarketplaceExtensionQueryCriteria ?? (_ImmutableArrayMarketplaceExtensionQueryCriteria = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria>)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria>> Create_ImmutableArrayMarketplaceExtensionQueryCriteria(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria>> info;
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria>>(options, out info))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria>> collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria>>
            {
                // The creator returns a default ImmutableArray, which has no backing array; real
                // contents come from the factory passed to CreateImmutableEnumerableInfo.
                ObjectCreator = static () => default,
                SerializeHandler = ImmutableArrayMarketplaceExtensionQueryCriteriaSerializeHandler,
            };

            // Reading collects the elements into a buffer and hands them to
            // ImmutableArray.CreateRange once, because an ImmutableArray cannot be added to after
            // it is created.
            info = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria>, global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria>(options, collectionInfo, static (global::System.Collections.Generic.IEnumerable<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria> source) => global::System.Collections.Immutable.ImmutableArray.CreateRange<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria>(source));
            info.NumberHandling = null;
        }

        info.OriginatingResolver = this;
        return info;
    }

    /// <summary>
    /// The array must be initialized; enumerating a default ImmutableArray throws instead of
    /// writing an empty array or null.
    /// </summary>
    private void ImmutableArrayMarketplaceExtensionQueryCriteriaSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria> value)
    {
        writer.WriteStartArray();
        // Each criteria element is written by MarketplaceExtensionQueryCriteriaSerializeHandler in
        // this context, in the array's order.
        foreach (global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria element in value)
        {
            MarketplaceExtensionQueryCriteriaSerializeHandler(writer, element);
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// Defines how type-level metadata is resolved for <see cref="global::System.Collections.Immutable.ImmutableArray{MarketplaceExtensionQueryFilter}"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter>> ImmutableArrayMarketplaceExtensionQueryFilter
    {
        // Lazily resolves and caches the filter array metadata through Options, like the
        // properties above.
        get => _ImmutableArrayMarketplaceExtensionQueryFilter ?? (_ImmutableArrayMarketplaceExtensionQueryFilter = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter>)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter>> Create_ImmutableArrayMarketplaceExtensionQueryFilter(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter>> info;
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter>>(options, out info))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter>> collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter>>
            {
                // Like the criteria array, a default value stands in for the creator and contents
                // are built from the read elements.
                ObjectCreator = static () => default,
                SerializeHandler = ImmutableArrayMarketplaceExtensionQueryFilterSerializeHandler,
            };

            // The CreateRange factory turns the read filter elements into one immutable array; for
            // three filters read from JSON it builds a single array of length 3.
            info = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter>, global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter>(options, collectionInfo, static (global::System.Collections.Generic.IEnumerable<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter> source) => global::System.Collections.Immutable.ImmutableArray.CreateRange<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter>(source));
            info.NumberHandling = null;
        }

        info.OriginatingResolver = this;
        return info;
    }

    /// <summary>
    /// Writes filters in order through MarketplaceExtensionQueryFilterSerializeHandler; the same
    /// initialized-array precondition as the criteria writer applies.
    /// </summary>
    private void ImmutableArrayMarketplaceExtensionQueryFilterSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter> value)
    {
        writer.WriteStartArray();
        foreach (global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter element in value)
        {
            MarketplaceExtensionQueryFilterSerializeHandler(writer, element);
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// Defines how type-level metadata is resolved for <see cref="global::System.Collections.Immutable.ImmutableArray{MarketplaceResultMetadataItem}"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceResultMetadataItem>> ImmutableArrayMarketplaceResultMetadataItem
    {
        // Lazily resolves and caches the metadata item array through Options.
        get => _ImmutableArrayMarketplaceResultMetadataItem ?? (_ImmutableArrayMarketplaceResultMetadataItem = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceResultMetadataItem>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceResultMetadataItem>)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceResultMetadataItem>> Create_ImmutableArrayMarketplaceResultMetadataItem(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceResultMetadataItem>> info;
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceResultMetadataItem>>(options, out info))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceResultMetadataItem>> collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceResultMetadataItem>>
            {
                ObjectCreator = static () => default,
                SerializeHandler = ImmutableArrayMarketplaceResultMetadataItemSerializeHandler,
            };

            // Reading result metadata items uses the same buffer-then-CreateRange path as the
            // query arrays.
            info = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceResultMetadataItem>, global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceResultMetadataItem>(options, collectionInfo, static (global::System.Collections.Generic.IEnumerable<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceResultMetadataItem> source) => global::System.Collections.Immutable.ImmutableArray.CreateRange<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceResultMetadataItem>(source));
            info.NumberHandling = null;
        }

        info.OriginatingResolver = this;
        return info;
    }

    /// <summary>
    /// Each metadata item is delegated to MarketplaceResultMetadataItemSerializeHandler, so the
    /// item's own writer decides its fields.
    /// </summary>
    private void ImmutableArrayMarketplaceResultMetadataItemSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceResultMetadataItem> value)
    {
        writer.WriteStartArray();
        foreach (global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceResultMetadataItem element in value)
        {
            MarketplaceResultMetadataItemSerializeHandler(writer, element);
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// Defines how type-level metadata is resolved for <see cref="global::System.Collections.Immutable.ImmutableArray{String}"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<string>> ImmutableArrayString
    {
        // Lazily resolves and caches ImmutableArray<string> metadata through Options.
        get => _ImmutableArrayString ?? (_ImmutableArrayString = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<string>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<string>)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<string>> Create_ImmutableArrayString(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<string>> info;
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<string>>(options, out info))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<string>> collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<string>>
            {
                // A default value is the placeholder creator; reading builds the real array
                // through CreateRange below.
                ObjectCreator = static () => default,
                SerializeHandler = ImmutableArrayStringSerializeHandler,
            };

            // For JSON ["a","b"] the strings are read into a buffer and CreateRange produces an
            // immutable array of two elements.
            info = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<string>, string>(options, collectionInfo, static (global::System.Collections.Generic.IEnumerable<string> source) => global::System.Collections.Immutable.ImmutableArray.CreateRange<string>(source));
            info.NumberHandling = null;
        }

        info.OriginatingResolver = this;
        return info;
    }

    /// <summary>
    /// Writes each string as a JSON string value, in order, between array brackets; the array
    /// itself must be initialized.
    /// </summary>
    private void ImmutableArrayStringSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Immutable.ImmutableArray<string> value)
    {
        writer.WriteStartArray();
        foreach (string element in value)
        {
            // A null element is written as JSON null by Utf8JsonWriter.WriteStringValue, so ["a",
            // null] round-trips its null.
            writer.WriteStringValue(element);
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// Defines how type-level metadata is resolved for <see cref="global::System.Nullable{ImmutableArray{String}}"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<string>?> NullableImmutableArrayString
    {
        // Lazily resolves and caches metadata for the nullable wrapper of ImmutableArray<string>
        // through Options.
        get => _NullableImmutableArrayString ?? (_NullableImmutableArrayString = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<string>?>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<string>?)));
    }

    /// <summary>
    /// Unlike the plain immutable array, the nullable form is described as a single value handled
    /// by a converter rather than as a collection.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<string>?> Create_NullableImmutableArrayString(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<string>?> info;
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<string>?>(options, out info))
        {
            // The nullable converter wraps the converter the options give for
            // ImmutableArray<string>, writing JSON null when the wrapper has no value and
            // deferring to the inner converter otherwise.
            global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.Collections.Immutable.ImmutableArray<string>>(options);
            // The wrapped converter becomes the whole type's behavior, so there is no serialize
            // handler or element description for this type.
            info = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Collections.Immutable.ImmutableArray<string>?>(options, converter);
        }

        info.OriginatingResolver = this;
        return info;
    }

    /// <summary>
    /// Defines how type-level metadata is resolved for <see cref="global::System.DateTime"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime> DateTime
    {
        // Lazily resolves and caches DateTime metadata through Options.
        get => _DateTime ?? (_DateTime = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime>)Options.GetTypeInfo(typeof(global::System.DateTime)));
    }

    /// <summary>
    /// DateTime values are read and written by the library's built-in DateTime converter unless a
    /// runtime converter on the options takes over.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime> Create_DateTime(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime> info;
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTime>(options, out info))
        {
            // The built-in converter reads and writes ISO 8601 text, so a DateTime is written as a
            // JSON string, not a number.
            info = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTime>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DateTimeConverter);
        }

        info.OriginatingResolver = this;
        return info;
    }

    /// <summary>
    /// Defines how type-level metadata is resolved for <see cref="int"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Int32
    {
        // Lazily resolves and caches int metadata through Options.
        get => _Int32 ?? (_Int32 = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Create_Int32(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> info;
        if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out info))
        {
            // int uses the library's built-in Int32 converter; no number handling is set here, so
            // the options' number handling applies.
            info = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
        }

        info.OriginatingResolver = this;
        return info;
    }

    /// <summary>
    /// Defines how type-level metadata is resolved for <see cref="long"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Int64
    {
        // Lazily resolves and caches long metadata through Options.
        get => _Int64 ?? (_Int64 = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Create_Int64(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> info;
        if (!TryGetTypeInfoForRuntimeCustomConverter<long>(options, out info))
        {
            // long uses the built-in Int64 converter, which reads values outside the int range
            // that the Int32 metadata would reject.
            info = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<long>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int64Converter);
        }

        info.OriginatingResolver = this;
        return info;
    }

    /// <summary>
    /// Defines how type-level metadata is resolved for <see cref="string"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> String
    {
        // Lazily resolves and caches string metadata through Options; the pair property infos and
        // string collections rely on this type info for their string members.
        get => _String ?? (_String = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> Create_String(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> info;
        if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out info))
        {
            // The built-in string converter writes JSON strings and reads JSON null as a null
            // string.
            info = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
        }

        info.OriginatingResolver = this;
        return info;
    }

    /// <summary>
    /// Defines how type-level metadata is resolved for <see cref="string"/>[].
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string[]> StringArray
    {
        // Lazily resolves and caches string[] metadata through Options, in the same way as the
        // other properties.
        get => _StringArray ?? (_StringArray = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string[]>)Options.GetTypeInfo(typeof(string[])));
    }
}
