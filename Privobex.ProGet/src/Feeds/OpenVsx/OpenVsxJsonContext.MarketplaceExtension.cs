/*
 * Supplies System.Text.Json contracts and direct writers for the marketplace extension model, its
 * file entries, and the extension query. Each public contract property asks Options for a typed
 * JsonTypeInfo once and keeps it in a backing field. The Create_ methods build that contract from
 * a serialize handler and, for objects, from property and constructor-parameter descriptions plus
 * a creator that fills init-only properties from an argument array. Serialize handlers write
 * straight to a Utf8JsonWriter. Array handlers call the element handler in a loop, and the
 * extension handler passes nested publisher, statistic and version values to their own handlers. A
 * null root or element becomes a JSON null, and optional members that are null are left out.
 */
#pragma warning disable CS0162, CS0219, CS1591, SYSLIB1034

namespace Privobex.ProGet.Feeds.OpenVsx
{
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.Collections.ObjectModel;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Nodes;
    using global::System.Text.Json.Schema;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;
    using JE = global::System.Text.Json.JsonEncodedText;

    internal sealed partial class OpenVsxJsonContext
    {
        /// <summary>
        /// Defines the source generated JSON serializer contract metadata for a given type.
        /// </summary>
        #nullable disable annotations // Marking the parameter type as nullable-oblivious, but the method body is null-sensitive.
        private void MarketplaceExtensionSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtension? value)
        {
            // A null extension writes a JSON null instead of an object, so the array handler can
            // pass null elements straight through to this method.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Members are written in the fixed order below, each under the name held by its
            // PropName_ field rather than the C# property name.
            writer.WriteStartObject();

            // Categories is a nullable ImmutableArray<string>. When it has no value the whole
            // member is omitted; when it has one, the NullableImmutableArrayString contract writes
            // it instead of a loop here.
            if (value.Categories is { } MarketplaceExtension_Categories)
            {
                writer.WritePropertyName(PropName_categories);
                global::System.Text.Json.JsonSerializer.Serialize(writer, MarketplaceExtension_Categories, NullableImmutableArrayString);
            }
            // DeploymentType is left out when it equals the int default. For example, 0 writes
            // nothing, while 2 writes a deploymentType member with value 2, so a reader sees an
            // absent member and zero the same way.
            int MarketplaceExtension_DeploymentType = value.DeploymentType;
            if (!global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(default, MarketplaceExtension_DeploymentType))
            {
                writer.WriteNumber(PropName_deploymentType, MarketplaceExtension_DeploymentType);
            }
            // Each string member below is written only when it is not null; an empty string still
            // counts as a value and is written.
            if (value.DisplayName is string MarketplaceExtension_DisplayName)
            {
                writer.WriteString(PropName_displayName, MarketplaceExtension_DisplayName);
            }
            if (value.ExtensionId is string MarketplaceExtension_ExtensionId)
            {
                writer.WriteString(PropName_extensionId, MarketplaceExtension_ExtensionId);
            }
            if (value.ExtensionName is string MarketplaceExtension_ExtensionName)
            {
                writer.WriteString(PropName_extensionName, MarketplaceExtension_ExtensionName);
            }
            if (value.Flags is string MarketplaceExtension_Flags)
            {
                writer.WriteString(PropName_flags, MarketplaceExtension_Flags);
            }
            // The DateTime members are not nullable, so they are always written. Utf8JsonWriter
            // formats them as ISO 8601 text, and an unset value appears as DateTime.MinValue
            // instead of being skipped.
            writer.WriteString(PropName_lastUpdated, value.LastUpdated);
            writer.WriteString(PropName_publishedDate, value.PublishedDate);
            // The nested publisher is written by MarketplacePublisherSerializeHandler on the same
            // writer, right after the property name, so no separate serializer call or contract
            // lookup happens for it.
            if (value.Publisher is { } MarketplaceExtension_Publisher)
            {
                writer.WritePropertyName(PropName_publisher);
                MarketplacePublisherSerializeHandler(writer, MarketplaceExtension_Publisher);
            }
            // ReleaseDate is written unconditionally like the two dates above, but it comes after
            // publisher in the output order.
            writer.WriteString(PropName_releaseDate, value.ReleaseDate);
            if (value.ShortDescription is string MarketplaceExtension_ShortDescription)
            {
                writer.WriteString(PropName_shortDescription, MarketplaceExtension_ShortDescription);
            }
            // Statistics and Versions are arrays. A null array omits the member, while an empty
            // array writes an empty JSON array. The elements are passed to the matching array
            // handler.
            if (value.Statistics is { } MarketplaceExtension_Statistics)
            {
                writer.WritePropertyName(PropName_statistics);
                MarketplaceStatisticArraySerializeHandler(writer, MarketplaceExtension_Statistics);
            }
            if (value.Tags is { } MarketplaceExtension_Tags)
            {
                writer.WritePropertyName(PropName_tags);
                global::System.Text.Json.JsonSerializer.Serialize(writer, MarketplaceExtension_Tags, NullableImmutableArrayString);
            }
            if (value.Versions is { } MarketplaceExtension_Versions)
            {
                writer.WritePropertyName(PropName_versions);
                MarketplaceExtensionVersionArraySerializeHandler(writer, MarketplaceExtension_Versions);
            }

            // This closes the object opened above; each branch writes a complete member, so the
            // writer returns to the depth it had on entry.
            writer.WriteEndObject();
        }
        #nullable restore annotations // Resuming nullable annotations for the remainder of the code.

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for parameterized constructors.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] MarketplaceExtensionCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // Each entry's Position is its index in the argument array handed to the object
                // creator. IsMemberInitializer marks values assigned through an object initializer
                // rather than a constructor argument. IsNullable is false for the non-nullable
                // strings ExtensionId and ExtensionName and for the value-typed DeploymentType and
                // dates.
                Name = "Categories",
                ParameterType = typeof(global::System.Collections.Immutable.ImmutableArray<string>?),
                Position = 0,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "DeploymentType",
                ParameterType = typeof(int),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "DisplayName",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "ExtensionId",
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "ExtensionName",
                ParameterType = typeof(string),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Flags",
                ParameterType = typeof(string),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "LastUpdated",
                ParameterType = typeof(global::System.DateTime),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "PublishedDate",
                ParameterType = typeof(global::System.DateTime),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Publisher",
                ParameterType = typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplacePublisher),
                Position = 8,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "ShortDescription",
                ParameterType = typeof(string),
                Position = 9,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Statistics",
                ParameterType = typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceStatistic[]),
                Position = 10,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Tags",
                ParameterType = typeof(global::System.Collections.Immutable.ImmutableArray<string>?),
                Position = 11,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Versions",
                ParameterType = typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionVersion[]),
                Position = 12,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        #nullable disable annotations // Marking the property type as nullable-oblivious.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtension[]> MarketplaceExtensionArray
        {
            // The first read asks Options for the array contract and stores it in
            // _MarketplaceExtensionArray; later reads return the stored instance. The cast expects
            // Options to resolve the type to a JsonTypeInfo of exactly this generic type.
            get => _MarketplaceExtensionArray ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtension[]>)Options.GetTypeInfo(typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtension[]));
        }
        #nullable restore annotations // Resuming nullable annotations for the remainder of the code.

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtension[]> Create_MarketplaceExtensionArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When TryGetTypeInfoForRuntimeCustomConverter supplies a contract it is used as is;
            // only when it fails is array metadata built here around the serialize handler.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtension[]>(options, out JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtension[]> jsonTypeInfo))
            {
                // ObjectCreator stays null because the array contract builds the array itself when
                // reading; only the write path gets a custom handler.
                JsonCollectionInfoValues<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtension[]> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = MarketplaceExtensionArraySerializeHandler
                };

                // CreateArrayInfo ties the handler to these specific options, so a contract built
                // here belongs to one options instance.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo(options, objectInfo);
                // A null NumberHandling sets no type-level rule, so the options' own number
                // handling applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // OriginatingResolver is set on both paths, including a contract that came from a
            // custom converter, so every returned contract records this context as its source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        #nullable disable annotations // Marking the parameter type as nullable-oblivious.
        private void MarketplaceExtensionArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtension[] value)
        {
            // A null array writes JSON null rather than an empty array, keeping null and []
            // distinct in the output.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            // Elements are written in index order, and a null element becomes null inside the
            // array; for example, an array of one extension and one null yields an object followed
            // by null.
            for (int i = 0; i < value.Length; i++)
            {
                MarketplaceExtensionSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }
        #nullable restore annotations // Resuming nullable annotations for the remainder of the code.

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        #nullable disable annotations // Marking the property type as nullable-oblivious.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile?> MarketplaceExtensionFile
        {
            // Uses the same caching pattern as the array property. typeof names the plain class
            // because a nullable reference annotation doesn't change the runtime type.
            get => _MarketplaceExtensionFile ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile?>)Options.GetTypeInfo(typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile));
        }
        #nullable restore annotations // Resuming nullable annotations for the remainder of the code.

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile?> Create_MarketplaceExtensionFile(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Uses the same two paths as the array contract: a contract from
            // TryGetTypeInfoForRuntimeCustomConverter wins, otherwise object metadata is built
            // below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile>(options, out JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile> jsonTypeInfo))
            {
                // No parameterless creator is registered, so reading builds the object through
                // ObjectWithParameterizedConstructorCreator. It takes AssetType from args[0] and
                // Source from args[1], following the Position order in
                // MarketplaceExtensionFileCtorParamInit. PropertyMetadataInitializer is a lambda,
                // so the property list is created only when the library asks for it.
                JsonObjectInfoValues<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile() { AssetType = (string)args[0], Source = (string)args[1] },
                    PropertyMetadataInitializer = _ => MarketplaceExtensionFilePropInit(options),
                    ConstructorParameterMetadataInitializer = MarketplaceExtensionFileCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = MarketplaceExtensionFileSerializeHandler
                };

                // CreateObjectInfo combines the creator, the handler and both metadata
                // initializers into one contract for these options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds the two property descriptions in the same order as the constructor parameters:
        /// AssetType at index 0 and Source at index 1.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] MarketplaceExtensionFilePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            // Getter reads AssetType from the boxed object, while Setter always throws because the
            // property is init-only. Values read from JSON therefore have to arrive through the
            // parameterized creator, not through this setter.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile)obj).AssetType,
                // Property has init-only setter.
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AssetType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile).GetProperty("AssetType", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // CreatePropertyInfo turns the raw values into a property bound to these options,
            // named AssetType with no JsonPropertyName override.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // These two flags declare that the property does not accept null on get or set; they
            // take effect only when the options enforce nullable annotations.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // Source is described exactly like AssetType, with the same read path, the same
            // throwing setter and the same nullability flags below.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile)obj).Source,
                // Property has init-only setter.
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Source",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile).GetProperty("Source", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Source fills the second and last slot, so the array returned below has exactly two
            // entries.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            return properties;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        #nullable disable annotations // Marking the parameter type as nullable-oblivious, but the method body is null-sensitive.
        private void MarketplaceExtensionFileSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile? value)
        {
            // A null file writes JSON null, which is what the array handler relies on for null
            // elements.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // Both members are skipped when null. A file with only Source writes an object holding
            // just that member, and a file with neither writes an empty object.
            if (value.AssetType is string MarketplaceExtensionFile_AssetType)
            {
                writer.WriteString(PropName_assetType, MarketplaceExtensionFile_AssetType);
            }
            if (value.Source is string MarketplaceExtensionFile_Source)
            {
                writer.WriteString(PropName_source, MarketplaceExtensionFile_Source);
            }

            writer.WriteEndObject();
        }
        #nullable restore annotations // Resuming nullable annotations for the remainder of the code.

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for parameterized constructors.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] MarketplaceExtensionFileCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // Both parameters are non-nullable strings filled by member initializer, at
                // positions 0 and 1, matching the args indexes in the creator.
                Name = "AssetType",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Source",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        #nullable disable annotations // Marking the property type as nullable-oblivious.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile[]> MarketplaceExtensionFileArray
        {
            // The contract is cached in _MarketplaceExtensionFileArray on first use, like the
            // other contract properties.
            get => _MarketplaceExtensionFileArray ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile[]>)Options.GetTypeInfo(typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile[]));
        }
        #nullable restore annotations // Resuming nullable annotations for the remainder of the code.

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile[]> Create_MarketplaceExtensionFileArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Follows the same two-path pattern as Create_MarketplaceExtensionArray, with
            // MarketplaceExtensionFileArraySerializeHandler as the writer.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile[]>(options, out JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile[]> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile[]> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = MarketplaceExtensionFileArraySerializeHandler
                };

                // Builds the array contract only on the fallback path, leaving number handling to
                // the options below.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // This context is recorded as the source of the contract, whichever path produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        #nullable disable annotations // Marking the parameter type as nullable-oblivious.
        private void MarketplaceExtensionFileArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionFile[] value)
        {
            // A null array becomes JSON null; otherwise each file goes through
            // MarketplaceExtensionFileSerializeHandler in index order, with null elements written
            // as null.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                MarketplaceExtensionFileSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }
        #nullable restore annotations // Resuming nullable annotations for the remainder of the code.

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        #nullable disable annotations // Marking the property type as nullable-oblivious.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQuery?> MarketplaceExtensionQuery
        {
            // The contract is cached in _MarketplaceExtensionQuery after the first lookup through
            // Options.
            get => _MarketplaceExtensionQuery ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQuery?>)Options.GetTypeInfo(typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQuery));
        }
        #nullable restore annotations // Resuming nullable annotations for the remainder of the code.

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQuery?> Create_MarketplaceExtensionQuery(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A contract supplied by TryGetTypeInfoForRuntimeCustomConverter is kept; only when
            // none is found is the query metadata built here.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQuery>(options, out JsonTypeInfo<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQuery> jsonTypeInfo))
            {
                // The creator unboxes args[0] to ImmutableArray<MarketplaceExtensionQueryFilter>,
                // args[1] to ImmutableArray<string> and args[2] to MarketplaceQueryFlags. Each
                // argument's type and position must therefore line up with
                // MarketplaceExtensionQueryCtorParamInit, or the unboxing cast throws
                // InvalidCastException.
                JsonObjectInfoValues<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQuery> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQuery() { Filters = (global::System.Collections.Immutable.ImmutableArray<global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQueryFilter>)args[0], AssetTypes = (global::System.Collections.Immutable.ImmutableArray<string>)args[1], Flags = (global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceQueryFlags)args[2] },
                    PropertyMetadataInitializer = _ => MarketplaceExtensionQueryPropInit(options),
                    ConstructorParameterMetadataInitializer = MarketplaceExtensionQueryCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi.MarketplaceExtensionQuery).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = MarketplaceExtensionQuerySerializeHandler
                };

                // Builds the query contract: writes go through
                // MarketplaceExtensionQuerySerializeHandler, and property descriptions come from
                // MarketplaceExtensionQueryPropInit, evaluated later with the captured options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // As in the other Create_ methods, this context is recorded as the resolver that
            // produced the contract before it is returned.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162, CS0219, CS1591, SYSLIB1034
