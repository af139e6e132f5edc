/*
 * Supplies System.Text.Json contract metadata and direct writers for a marketplace extension
 * query, its filters and each filter's criteria. Public type-info properties resolve their
 * JsonTypeInfo through Options once and cache it. The Create_ methods build object metadata from a
 * property initializer, a constructor-parameter list and a serialize handler, unless the options
 * already carry a custom converter for the type. Every property setter throws, so reading JSON
 * builds objects only through the parameterized creators. Those creators take values from an args
 * array whose indices follow the Position values in the matching CtorParamInit list. The query
 * writer hands its array and enum members to other handlers and type infos on this context.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi;
namespace Privobex.ProGet.Feeds.OpenVsx
{
    internal sealed partial class OpenVsxJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Builds property metadata for MarketplaceExtensionQuery against the given options:
        /// Filters, AssetTypes and Flags, in that order. The returned array is what the serializer
        /// walks when it matches JSON members to these properties on read and when it writes
        /// through metadata rather than through MarketplaceExtensionQuerySerializeHandler.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("ReflectionAnalysis", "IL3050:RequiresDynamicCode", Justification = "Fast path that is guarded by JsonSerializer.IsReflectionEnabledByDefault.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("ReflectionAnalysis", "IL2026:RequiresUnreferencedCode", Justification = "Fast path that is guarded by JsonSerializer.IsReflectionEnabledByDefault.")]
        private static JsonPropertyInfo[] MarketplaceExtensionQueryPropInit(JsonSerializerOptions options)
        {
            // The length must equal the number of slots filled below; a larger array would leave a
            // null entry and a smaller one would throw on the last assignment.
            var properties = new JsonPropertyInfo[3];
            // Filters is an ImmutableArray of filter objects, so its converter comes from the
            // options for that collection type, because Converter is left null.
            var info0 = new JsonPropertyInfoValues<global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter>>
            {
                // With JsonPropertyName null, the JSON name is derived from PropertyName, after
                // any naming policy in the options is applied.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQuery),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQuery)obj).Filters,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Filters",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQuery).GetProperty("Filters", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // CreatePropertyInfo binds these values to the options, so the property uses the same
            // resolver and settings as the rest of this context.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Filters is required: reading a query object that lacks this member fails with a
            // JsonException instead of leaving a default array.
            properties[0].IsRequired = true;
            // AssetTypes follows the same pattern as Filters, but with plain strings as elements.
            var info1 = new JsonPropertyInfoValues<global::System.Collections.Immutable.ImmutableArray<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQuery),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQuery)obj).AssetTypes,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "AssetTypes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQuery).GetProperty("AssetTypes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Immutable.ImmutableArray<string>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // AssetTypes is also required, so input missing it is rejected just as for Filters.
            properties[1].IsRequired = true;
            // Flags is typed as the MarketplaceQueryFlags enum; its text form depends on the
            // converter that the options resolve for that enum.
            var info2 = new JsonPropertyInfoValues<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceQueryFlags>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQuery),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQuery)obj).Flags,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Flags",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQuery).GetProperty("Flags", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceQueryFlags), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Flags is not marked required, so input without it still reads successfully and the
            // constructor slot gets the enum's default value.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            return properties;
        }

        /// <summary>
        /// Writes a query without going through property metadata. Members always appear in the
        /// fixed order filters, assetTypes, flags, and their names come from the shared PropName_
        /// fields of this partial class.
        /// </summary>
        private void MarketplaceExtensionQuerySerializeHandler(Utf8JsonWriter writer, global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQuery? value)
        {
            // A null query is written as a JSON null literal rather than as an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_filters);
            // Filters is passed as a struct value, and the array handler on this context decides
            // how its elements are written.
            ImmutableArrayMarketplaceExtensionQueryFilterSerializeHandler(writer, value.Filters);
            writer.WritePropertyName(PropName_assetTypes);
            ImmutableArrayStringSerializeHandler(writer, value.AssetTypes);
            writer.WritePropertyName(PropName_flags);
            // Flags is routed through the MarketplaceQueryFlags type info, so that info's
            // converter decides whether the enum becomes a number or a string.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Flags, MarketplaceQueryFlags);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists the values that the parameterized creator for MarketplaceExtensionQuery expects.
        /// Position is the index into the creator's args array, so 0 is Filters, 1 is AssetTypes
        /// and 2 is Flags.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("ReflectionAnalysis", "IL3050:RequiresDynamicCode", Justification = "Fast path that is guarded by JsonSerializer.IsReflectionEnabledByDefault.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("ReflectionAnalysis", "IL2026:RequiresUnreferencedCode", Justification = "Fast path that is guarded by JsonSerializer.IsReflectionEnabledByDefault.")]
        private static JsonParameterInfoValues[] MarketplaceExtensionQueryCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // IsMemberInitializer marks the entry as an init-only member set in an object
                // initializer, not as a real constructor parameter; the name must match the
                // property so JSON members bind to it.
                Name = "Filters",
                ParameterType = typeof(global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter>),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "AssetTypes",
                ParameterType = typeof(global::System.Collections.Immutable.ImmutableArray<string>),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Flags",
                ParameterType = typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceQueryFlags),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria> MarketplaceExtensionQueryCriteria
        {
            // The first read asks Options for the type info and stores it in the backing field,
            // and later reads reuse the cached instance. The ??= is not atomic, so two threads
            // reading at the same moment may each resolve an instance, and the last one stored
            // wins.
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("ReflectionAnalysis", "IL3050:RequiresDynamicCode", Justification = "Fast path that is guarded by JsonSerializer.IsReflectionEnabledByDefault.")]
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("ReflectionAnalysis", "IL2026:RequiresUnreferencedCode", Justification = "Fast path that is guarded by JsonSerializer.IsReflectionEnabledByDefault.")]
            get => _MarketplaceExtensionQueryCriteria ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria>)Options.GetTypeInfo(typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria));
        }

        /// <summary>
        /// Produces the type info for MarketplaceExtensionQueryCriteria. A custom converter
        /// registered in the options takes precedence, and otherwise object metadata is assembled
        /// from the helpers that follow.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria> Create_MarketplaceExtensionQueryCriteria(JsonSerializerOptions options)
        {
            // When this reports true, jsonTypeInfo already wraps the runtime converter and the
            // whole metadata block is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria>(options, out JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria> jsonTypeInfo))
            {
                // Ties together the creator, the property and parameter initializers, and the
                // direct writer for the criteria type.
                JsonObjectInfoValues<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria> objectInfo = new JsonObjectInfoValues<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria>
                {
                    // ObjectCreator is null because the properties are init-only. Objects come
                    // from the next creator, which uses the parameterless constructor and sets
                    // FilterType from args[0] and Value from args[1], matching the Positions in
                    // MarketplaceExtensionQueryCriteriaCtorParamInit.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria() { FilterType = (global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceFilterType)args[0], Value = (string)args[1] },
                    PropertyMetadataInitializer = _ => MarketplaceExtensionQueryCriteriaPropInit(options),
                    ConstructorParameterMetadataInitializer = MarketplaceExtensionQueryCriteriaCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = MarketplaceExtensionQueryCriteriaSerializeHandler
                };

                // CreateObjectInfo combines the object values with the options; the property and
                // parameter lists are only built later, through the initializer delegates.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Default number handling means numeric members are read and written only as JSON
                // numbers, not as quoted strings.
                jsonTypeInfo.NumberHandling = default;
            }

            // Set on both paths, so the info records this context as its source even when it wraps
            // a custom converter.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds property metadata for the criteria type: FilterType at index 0 and Value at index
        /// 1.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("ReflectionAnalysis", "IL3050:RequiresDynamicCode", Justification = "Fast path that is guarded by JsonSerializer.IsReflectionEnabledByDefault.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("ReflectionAnalysis", "IL2026:RequiresUnreferencedCode", Justification = "Fast path that is guarded by JsonSerializer.IsReflectionEnabledByDefault.")]
        private static JsonPropertyInfo[] MarketplaceExtensionQueryCriteriaPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[2];
            var info0 = new JsonPropertyInfoValues<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceFilterType>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria)obj).FilterType,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "FilterType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria).GetProperty("FilterType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceFilterType), global::System.Array.Empty<global::System.Type>(), null),
            };
            // FilterType carries no IsRequired flag, so a criteria object without it reads with
            // the enum's default value.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria)obj).Value,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Value",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria).GetProperty("Value", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Value is not required either; input that omits it is still accepted at this level.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Both flags mark Value as a non-nullable string. The serializer checks them when the
            // options ask it to respect nullable annotations, and then rejects a null on read or
            // write.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            return properties;
        }

        /// <summary>
        /// Writes one criteria object directly. It starts with the filter type and then adds Value
        /// only when it has one.
        /// </summary>
        private void MarketplaceExtensionQueryCriteriaSerializeHandler(Utf8JsonWriter writer, global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria value)
        {
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_filterType);
            // FilterType goes through the MarketplaceFilterType type info, so the enum's converter
            // controls its form, just as Flags does for the query.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.FilterType, MarketplaceFilterType);
            {
                // Value is read into a local once so the null test and the write use the same
                // reference.
                string? __value___Value = value.Value;
                // A null Value is left out entirely rather than written as null. For example, a
                // criteria with Value null produces an object holding only the filter-type member.
                if (__value___Value != null)
                {
                    writer.WriteString(PropName_value, __value___Value);
                }
            }

            // The object is closed whether or not Value was written, so the output is always a
            // complete JSON object.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Parameter list for the criteria creator. FilterType sits at Position 0 and Value at
        /// Position 1, and both are filled as init-only members.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("ReflectionAnalysis", "IL3050:RequiresDynamicCode", Justification = "Fast path that is guarded by JsonSerializer.IsReflectionEnabledByDefault.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("ReflectionAnalysis", "IL2026:RequiresUnreferencedCode", Justification = "Fast path that is guarded by JsonSerializer.IsReflectionEnabledByDefault.")]
        private static JsonParameterInfoValues[] MarketplaceExtensionQueryCriteriaCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Entry names must match the property names so that JSON members bind to the right
                // args slot on read.
                Name = "FilterType",
                ParameterType = typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceFilterType),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Value",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter> MarketplaceExtensionQueryFilter
        {
            // Lazily resolves and caches the filter type info, in the same way as the criteria
            // property above, with the same non-atomic first assignment.
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("ReflectionAnalysis", "IL3050:RequiresDynamicCode", Justification = "Fast path that is guarded by JsonSerializer.IsReflectionEnabledByDefault.")]
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("ReflectionAnalysis", "IL2026:RequiresUnreferencedCode", Justification = "Fast path that is guarded by JsonSerializer.IsReflectionEnabledByDefault.")]
            get => _MarketplaceExtensionQueryFilter ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter>)Options.GetTypeInfo(typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter));
        }

        /// <summary>
        /// Produces the type info for MarketplaceExtensionQueryFilter. Unlike the criteria, this
        /// type is built through a real five-argument constructor, not through init members.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter> Create_MarketplaceExtensionQueryFilter(JsonSerializerOptions options)
        {
            // A runtime custom converter for the filter type takes precedence here as well, and
            // the constructor-based metadata is then skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter>(options, out JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter> objectInfo = new JsonObjectInfoValues<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter>
                {
                    // ObjectCreator is null, so each filter is built by calling the constructor
                    // with the criteria array from args[0] and four ints from args[1] through
                    // args[4]. Those indices must line up with the positions declared in
                    // MarketplaceExtensionQueryFilterCtorParamInit.
                    // ConstructorAttributeProviderFactory looks up that exact constructor
                    // signature.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter((global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria>)args[0], (int)args[1], (int)args[2], (int)args[3], (int)args[4]),
                    PropertyMetadataInitializer = _ => MarketplaceExtensionQueryFilterPropInit(options),
                    ConstructorParameterMetadataInitializer = MarketplaceExtensionQueryFilterCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryCriteria>), typeof(int), typeof(int), typeof(int), typeof(int) }, null),
                    SerializeHandler = MarketplaceExtensionQueryFilterSerializeHandler
                };

                // Property and parameter metadata for the filter stay deferred until the
                // serializer first needs them.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Default number handling applies to the filter's int members, so they must appear
                // as JSON numbers.
                jsonTypeInfo.NumberHandling = default;
            }

            // Records this context as the origin of the filter type info before it is returned to
            // the options cache.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
