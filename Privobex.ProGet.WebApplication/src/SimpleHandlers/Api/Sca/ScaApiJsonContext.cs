/*
 * Converts three kinds of API data to and from camelCase JSON with System.Text.Json, using fixed
 * metadata instead of reflection: an audit package input, a sequence of vulnerability records, and
 * a build analysis summary. A caller passes ScaApiJsonContext.Default, or one of its typed
 * properties such as AuditPackageInput, to JsonSerializer. The options then ask the explicit
 * IJsonTypeInfoResolver.GetTypeInfo for each type they meet, and it dispatches on exact type to a
 * Create_ method. Each Create_ method first looks for a user converter in options.Converters and
 * builds its own object, collection or value metadata only when none applies. Writing can use the
 * handwritten SerializeHandler methods, which emit keys from the shared PropName_ fields and skip
 * null members. Reading goes through the parameterized creators, because the property setters
 * either throw or are absent.
 */
#nullable restore

#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable CS8637 // The left-hand side of a coalescing assignment is null.

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca
{
#nullable enable
    /// <summary>
    /// These settings must agree with s_defaultOptions. The camelCase policy turns PropertyName
    /// "NumericCvss" into the JSON key "numericCvss", and WhenWritingNull is why every serialize
    /// handler below skips null members. Only the three listed types are entry points. Decimal,
    /// int, DateTime, string, their nullable forms and IReadOnlyList&lt;int&gt; are covered because
    /// the entry types use them as member types. The resolver at the end of the class handles
    /// exactly that set of twelve types.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditPackageInput))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.IEnumerable<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData))]
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "8.0.12.26602")]
    internal sealed class ScaApiJsonContext
        : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Runtime copy of the attribute settings. It backs GeneratedSerializerOptions and is the
        /// template that Default copies. Changing this without the attribute, or the reverse, makes
        /// the options Default runs with differ from the ones the handlers and property metadata
        /// assume.
        /// </summary>
        private static readonly global::System.Text.Json.JsonSerializerOptions s_defaultOptions = new()
        {
            DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            PropertyNamingPolicy = global::System.Text.Json.JsonNamingPolicy.CamelCase,
        };

        /// <summary>
        /// The default <see cref="global::System.Text.Json.JsonSerializerOptions"/> and rules that this context was generated with.
        /// </summary>
        public static global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.ScaApiJsonContext Default { get; } = new(new global::System.Text.Json.JsonSerializerOptions(s_defaultOptions));

        /// <summary>
        /// Reports the settings this context's metadata was built for. The library compares a
        /// caller's options with these when deciding whether the direct SerializeHandler path may
        /// be used. With options that differ, writing falls back to the per-property metadata from
        /// the PropInit methods.
        /// </summary>
        protected override global::System.Text.Json.JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;

        /// <summary>
        /// Passes null to the base constructor, so no options instance is attached when the object
        /// is built. Use the other constructor to attach options of your own, for example extra
        /// converters, which every Create_ method will then check first.
        /// </summary>
        public ScaApiJsonContext() : base(null)
        {
        }

        /// <summary>
        /// Attaches the given options to this context. Any converters in options.Converters are
        /// tried before the built-in metadata through TryGetTypeInfoForRuntimeCustomConverter.
        /// Default uses this constructor with a copy of s_defaultOptions, so its options object is
        /// separate from the static template.
        /// </summary>
        public ScaApiJsonContext(global::System.Text.Json.JsonSerializerOptions options) : base(options)
        {
        }

        /// <summary>
        /// Cache behind the Decimal property. It is null until the first read.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal>? _Decimal;
        /// <summary>
        /// On first access, resolves decimal metadata through Options.GetTypeInfo, which reaches
        /// the resolver below, and stores the result. Later reads return the stored instance for
        /// this context. Every other typed property in the class follows the same pattern with its
        /// own backing field.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal> Decimal => _Decimal ?? (_Decimal = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal>)Options.GetTypeInfo(typeof(decimal)));

        /// <summary>
        /// Reached from the resolver dispatch only when the requested type is exactly decimal. A
        /// converter in options.Converters that accepts decimal takes priority. Otherwise the
        /// built-in DecimalConverter is used.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal> Create_Decimal(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<decimal>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<decimal>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DecimalConverter);
            }

            // Set after either branch, so metadata built around a custom converter is also
            // attributed to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal?>? _NullableDecimal;
        /// <summary>
        /// Cached decimal? metadata. The AuditVulnerabilityInfo handler uses it to write
        /// NumericCvss.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal?> NullableDecimal => _NullableDecimal ?? (_NullableDecimal = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal?>)Options.GetTypeInfo(typeof(decimal?)));

        /// <summary>
        /// Builds decimal? metadata unless a custom converter in options.Converters accepts
        /// decimal? itself.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal?> Create_NullableDecimal(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<decimal?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal?> jsonTypeInfo))
            {
                // GetNullableConverter<decimal> wraps the decimal converter that the options
                // resolve. A custom decimal converter therefore also governs decimal? values,
                // while JSON null maps to a null value.
                global::System.Text.Json.Serialization.JsonConverter<decimal?> valueConverter = (global::System.Text.Json.Serialization.JsonConverter<decimal?>)global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<decimal>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<decimal?>(options, valueConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditPackageInput>? _AuditPackageInput;
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditPackageInput> AuditPackageInput => _AuditPackageInput ?? (_AuditPackageInput = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditPackageInput>)Options.GetTypeInfo(typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditPackageInput)));

        /// <summary>
        /// Builds object metadata for AuditPackageInput unless a custom converter claims the whole
        /// type. Reading uses the four-argument constructor: the library gathers values into args
        /// by the Position numbers in AuditPackageInputCtorParamInit and then calls the creator.
        /// The casts args[0] to args[3] must therefore line up with Type, Name, Group and Version
        /// in that list.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditPackageInput> Create_AuditPackageInput(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditPackageInput>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditPackageInput>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditPackageInput>
                {
                    // There is no parameterless creation path. With ObjectCreator null, reading
                    // always goes through ObjectWithParameterizedConstructorCreator.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditPackageInput((string)args[0], (string)args[1], (string)args[2], (string)args[3]),
                    PropertyMetadataInitializer = _ => AuditPackageInputPropInit(options),
                    ConstructorParameterMetadataInitializer = AuditPackageInputCtorParamInit,
                    SerializeHandler = AuditPackageInputSerializeHandler
                };

                // CreateObjectInfo keeps the PropInit and CtorParamInit delegates and calls them
                // lazily when the metadata is first configured, not here.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null leaves number handling to whatever the options specify.
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes the four readable members in order: Type, Name, Group, Version. The array
        /// length must equal the number of slots filled below. JsonPropertyName is null for each,
        /// so the naming policy derives the JSON key from PropertyName; for example, Group becomes
        /// group.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AuditPackageInputPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                // The setter throws because the properties are init-only. Reading sets them
                // through the constructor creator instead, so this setter is not part of the
                // normal read path.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditPackageInput),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditPackageInput)obj).Type,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Type",
                JsonPropertyName = null,
            };
            // Converter null means the string converter is taken from the options for this
            // property, so a custom string converter applies here too.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditPackageInput),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditPackageInput)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditPackageInput),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditPackageInput)obj).Group,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Group",
                JsonPropertyName = null,
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditPackageInput),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditPackageInput)obj).Version,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Version",
                JsonPropertyName = null,
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info3);

            return properties;
        }

        /// <summary>
        /// Writes an AuditPackageInput straight to the writer without consulting the property
        /// metadata. Keys come from the PropName_ fields and each null member is left out. For
        /// example, Type "a", Name "b", Group null and Version "1.0" produce
        /// {"type":"a","name":"b","version":"1.0"}. A null object writes the JSON literal null.
        /// </summary>
        private void AuditPackageInputSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditPackageInput? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }


            // Keys are written in the same order as the entries in AuditPackageInputPropInit.
            writer.WriteStartObject();

            var providerValue = value.Type;
            if (providerValue != null)
            {
                writer.WriteString(PropName_type, providerValue);
            }

            var serviceValue = value.Name;
            if (serviceValue != null)
            {
                writer.WriteString(PropName_name, serviceValue);
            }

            var analyzerValue = value.Group;
            if (analyzerValue != null)
            {
                writer.WriteString(PropName_group, analyzerValue);
            }

            var analyzerVersionValue = value.Version;
            if (analyzerVersionValue != null)
            {
                writer.WriteString(PropName_version, analyzerVersionValue);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists the constructor parameters at positions 0 to 3. Each Position indexes the args
        /// array used by the creator in Create_AuditPackageInput. The library pairs each Name with
        /// the property of the same name, so the JSON key type feeds args[0]. HasDefaultValue false
        /// records that none of them declares a default.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AuditPackageInputCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
                    Name = "Type",
                    ParameterType = typeof(string),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                },
                new()
                {
                    Name = "Name",
                    ParameterType = typeof(string),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                },
                new()
                {
                    Name = "Group",
                    ParameterType = typeof(string),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = null,
                },
                new()
                {
                    Name = "Version",
                    ParameterType = typeof(string),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = null,
                },
            };
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo>? _AuditVulnerabilityInfo;
        /// <summary>
        /// Cached metadata for one vulnerability record. The element handler of the sequence type
        /// writes through the handler below rather than through this property.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo> AuditVulnerabilityInfo => _AuditVulnerabilityInfo ?? (_AuditVulnerabilityInfo = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo>)Options.GetTypeInfo(typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo)));

        /// <summary>
        /// Built like AuditPackageInput, except the creator calls the parameterless constructor
        /// with an object initializer and fills all ten init-only properties from args. Each index
        /// must equal the Position for that name in AuditVulnerabilityInfoCtorParamInit. For
        /// example, swapping Published (3) and NumericCvss (8) there would hand a boxed decimal to
        /// the (DateTime?) cast and throw InvalidCastException.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo> Create_AuditVulnerabilityInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo
                    {
                        // AffectedPackages receives whatever collection the IReadOnlyList<int>
                        // metadata builds on reading. The cast only needs that object to implement
                        // the interface.
                        Id = (string)args[0],
                        AffectedPackages = (global::System.Collections.Generic.IReadOnlyList<int>)args[1],
                        Summary = (string?)args[2],
                        Published = (global::System.DateTime?)args[3],
                        Withdrawn = (global::System.DateTime?)args[4],
                        Details = (string?)args[5],
                        Cve = (string?)args[6],
                        Cvss = (string?)args[7],
                        NumericCvss = (decimal?)args[8],
                        Severity = (string?)args[9],
                    },
                    PropertyMetadataInitializer = _ => AuditVulnerabilityInfoPropInit(options),
                    ConstructorParameterMetadataInitializer = AuditVulnerabilityInfoCtorParamInit,
                    SerializeHandler = AuditVulnerabilityInfoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // As for the other object types, null number handling defers to the options.
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Ten members in declaration order. Only Id and AffectedPackages are marked required, each
        /// right after it is created; the other eight are optional on reading.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AuditVulnerabilityInfoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[10];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // With IsRequired set, reading fails with a JsonException when the JSON object has no
            // id key, and the creator never runs. A key that is present with the value null is a
            // different case that this flag does not cover.
            properties[0].IsRequired = true;
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<int>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo)obj).AffectedPackages,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AffectedPackages",
                JsonPropertyName = null,
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<int>>(options, info1);
            // The same presence rule applies to affectedPackages: the key must appear in the JSON
            // being read.
            properties[1].IsRequired = true;
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo)obj).Summary,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Summary",
                JsonPropertyName = null,
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo)obj).Published,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Published",
                JsonPropertyName = null,
            };
            // Published and Withdrawn both use DateTime? metadata. That is why the context also
            // serves DateTime? and DateTime through Create_NullableDateTime and Create_DateTime.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime?>(options, info3);
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo)obj).Withdrawn,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Withdrawn",
                JsonPropertyName = null,
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime?>(options, info4);
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo)obj).Details,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Details",
                JsonPropertyName = null,
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info5);
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo)obj).Cve,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Cve",
                JsonPropertyName = null,
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info6);
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo)obj).Cvss,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Cvss",
                JsonPropertyName = null,
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info7);
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo)obj).NumericCvss,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NumericCvss",
                JsonPropertyName = null,
            };
            // NumericCvss is the only decimal member. Its converter comes from the options, which
            // resolve decimal? through Create_NullableDecimal.
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal?>(options, info8);
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo)obj).Severity,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Severity",
                JsonPropertyName = null,
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info9);

            return properties;
        }

        /// <summary>
        /// Writes up to ten keys in declaration order, each only when its member is non-null.
        /// Strings go straight to WriteString. The list, the dates and the decimal write their key
        /// first and then delegate their value. For example, Id "x1", AffectedPackages [3,7],
        /// NumericCvss 7.5 and everything else null give
        /// {"id":"x1","affectedPackages":[3,7],"numericCvss":7.5}.
        /// </summary>
        private void AuditVulnerabilityInfoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }


            writer.WriteStartObject();

            var idValue = value.Id;
            if (idValue != null)
            {
                writer.WriteString(PropName_id, idValue);
            }

            var affectedPackagesValue = value.AffectedPackages;
            if (affectedPackagesValue != null)
            {
                // The key is written separately because IReadOnlyListInt32SerializeHandler writes
                // only the array value that follows it.
                writer.WritePropertyName(PropName_affectedPackages);
                IReadOnlyListInt32SerializeHandler(writer, affectedPackagesValue);
            }

            var summaryValue = value.Summary;
            if (summaryValue != null)
            {
                writer.WriteString(PropName_summary, summaryValue);
            }

            var publishedValue = value.Published;
            if (publishedValue != null)
            {
                writer.WritePropertyName(PropName_published);
                // Serializing through the cached NullableDateTime metadata routes the value
                // through the converter in the options, so a custom DateTime? converter also
                // formats it here. The value is known to be non-null at this point.
                global::System.Text.Json.JsonSerializer.Serialize(writer, publishedValue, NullableDateTime);
            }

            var withdrawnValue = value.Withdrawn;
            if (withdrawnValue != null)
            {
                writer.WritePropertyName(PropName_withdrawn);
                global::System.Text.Json.JsonSerializer.Serialize(writer, withdrawnValue, NullableDateTime);
            }

            var detailsValue = value.Details;
            if (detailsValue != null)
            {
                writer.WriteString(PropName_details, detailsValue);
            }

            var cveValue = value.Cve;
            if (cveValue != null)
            {
                writer.WriteString(PropName_cve, cveValue);
            }

            var cvssValue = value.Cvss;
            if (cvssValue != null)
            {
                writer.WriteString(PropName_cvss, cvssValue);
            }

            var numericCvssValue = value.NumericCvss;
            if (numericCvssValue != null)
            {
                writer.WritePropertyName(PropName_numericCvss);
                // The value goes through the NullableDecimal metadata for the same reason, so any
                // custom decimal converter in the options decides the number's text.
                global::System.Text.Json.JsonSerializer.Serialize(writer, numericCvssValue, NullableDecimal);
            }

            var severityValue = value.Severity;
            if (severityValue != null)
            {
                writer.WriteString(PropName_severity, severityValue);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Ten parameter entries standing in for the init-only properties. HasDefaultValue and
        /// DefaultValue are not set, so the defaults of JsonParameterInfoValues apply. Positions 0
        /// to 9 must stay aligned with both the args index and the cast type for each name in
        /// Create_AuditVulnerabilityInfo.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AuditVulnerabilityInfoCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
                    Name = "Id",
                    ParameterType = typeof(string),
                    Position = 0,
                },
                new()
                {
                    Name = "AffectedPackages",
                    ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<int>),
                    Position = 1,
                },
                new()
                {
                    Name = "Summary",
                    ParameterType = typeof(string),
                    Position = 2,
                },
                new()
                {
                    Name = "Published",
                    ParameterType = typeof(global::System.DateTime?),
                    Position = 3,
                },
                new()
                {
                    Name = "Withdrawn",
                    ParameterType = typeof(global::System.DateTime?),
                    Position = 4,
                },
                new()
                {
                    Name = "Details",
                    ParameterType = typeof(string),
                    Position = 5,
                },
                new()
                {
                    Name = "Cve",
                    ParameterType = typeof(string),
                    Position = 6,
                },
                new()
                {
                    Name = "Cvss",
                    ParameterType = typeof(string),
                    Position = 7,
                },
                new()
                {
                    Name = "NumericCvss",
                    ParameterType = typeof(decimal?),
                    Position = 8,
                },
                new()
                {
                    Name = "Severity",
                    ParameterType = typeof(string),
                    Position = 9,
                },
            };
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData>? _BuildAnalysisData;
        /// <summary>
        /// Cached metadata for the build analysis summary, one of the three entry types.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData> BuildAnalysisData => _BuildAnalysisData ?? (_BuildAnalysisData = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData>)Options.GetTypeInfo(typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData)));

        /// <summary>
        /// Builds metadata for BuildAnalysisData with six creator arguments set through an object
        /// initializer. StatusText is not among them. The property list has seven entries but only
        /// six have a matching parameter, so statusText is written on output but has no path into
        /// the object on input.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData> Create_BuildAnalysisData(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData
                    {
                        // Each index matches its Position in BuildAnalysisDataCtorParamInit. The
                        // counts are int? and can therefore receive null without a cast failure.
                        LastAnalyzedDate = (global::System.DateTime?)args[0],
                        StatusCode = (string?)args[1],
                        IssueCount = (int?)args[2],
                        UnresolvedIssueCount = (int?)args[3],
                        BuildStage = (string?)args[4],
                        TotalPackages = (int?)args[5],
                    },
                    PropertyMetadataInitializer = _ => BuildAnalysisDataPropInit(options),
                    ConstructorParameterMetadataInitializer = BuildAnalysisDataCtorParamInit,
                    SerializeHandler = BuildAnalysisDataSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Seven members in declaration order. Every one is nullable, so any of them may be missing
        /// on output, and none is required on input.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] BuildAnalysisDataPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData)obj).LastAnalyzedDate,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LastAnalyzedDate",
                JsonPropertyName = null,
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime?>(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData)obj).StatusCode,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StatusCode",
                JsonPropertyName = null,
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData)obj).IssueCount,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IssueCount",
                JsonPropertyName = null,
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData)obj).UnresolvedIssueCount,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UnresolvedIssueCount",
                JsonPropertyName = null,
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info3);
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                // StatusText has only a getter. Setter null means the serializer treats it as
                // read-only, unlike the init-only members, whose setters throw.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData)obj).StatusText,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StatusText",
                JsonPropertyName = null,
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info4);
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData)obj).BuildStage,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BuildStage",
                JsonPropertyName = null,
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info5);
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData),
                Converter = null,
                Getter = static obj => ((global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData)obj).TotalPackages,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TotalPackages",
                JsonPropertyName = null,
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info6);

            return properties;
        }

        /// <summary>
        /// Writes keys in declaration order, with statusText between unresolvedIssueCount and
        /// buildStage. For example, IssueCount 5, UnresolvedIssueCount 2 and everything else null
        /// give {"issueCount":5,"unresolvedIssueCount":2}. An IssueCount of 0 is still written,
        /// because only null is skipped.
        /// </summary>
        private void BuildAnalysisDataSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }


            writer.WriteStartObject();

            var lastAnalyzedValue = value.LastAnalyzedDate;
            if (lastAnalyzedValue != null)
            {
                writer.WritePropertyName(PropName_lastAnalyzedDate);
                // LastAnalyzedDate goes through NullableDateTime, so the date text matches
                // Published and Withdrawn in the vulnerability records.
                global::System.Text.Json.JsonSerializer.Serialize(writer, lastAnalyzedValue, NullableDateTime);
            }

            var statusCodeValue = value.StatusCode;
            if (statusCodeValue != null)
            {
                writer.WriteString(PropName_statusCode, statusCodeValue);
            }

            var issueCountValue = value.IssueCount;
            if (issueCountValue != null)
            {
                writer.WritePropertyName(PropName_issueCount);
                // The counts use the NullableInt32 metadata rather than WriteNumberValue, so an
                // int converter added to the options also shapes these numbers.
                global::System.Text.Json.JsonSerializer.Serialize(writer, issueCountValue, NullableInt32);
            }

            var unresolvedIssueCountValue = value.UnresolvedIssueCount;
            if (unresolvedIssueCountValue != null)
            {
                writer.WritePropertyName(PropName_unresolvedIssueCount);
                global::System.Text.Json.JsonSerializer.Serialize(writer, unresolvedIssueCountValue, NullableInt32);
            }

            var statusTextValue = value.StatusText;
            if (statusTextValue != null)
            {
                // Whatever the StatusText getter returns at this moment is written. Because
                // nothing reads it back, the value appears only in output.
                writer.WriteString(PropName_statusText, statusTextValue);
            }

            var buildStageValue = value.BuildStage;
            if (buildStageValue != null)
            {
                writer.WriteString(PropName_buildStage, buildStageValue);
            }

            var totalPackagesValue = value.TotalPackages;
            if (totalPackagesValue != null)
            {
                writer.WritePropertyName(PropName_totalPackages);
                global::System.Text.Json.JsonSerializer.Serialize(writer, totalPackagesValue, NullableInt32);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Positions 0 to 5 index args in the creator in Create_BuildAnalysisData, and each
        /// ParameterType must match the cast at that index. StatusText has no entry here.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] BuildAnalysisDataCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
                    Name = "LastAnalyzedDate",
                    ParameterType = typeof(global::System.DateTime?),
                    Position = 0,
                },
                new()
                {
                    Name = "StatusCode",
                    ParameterType = typeof(string),
                    Position = 1,
                },
                new()
                {
                    Name = "IssueCount",
                    ParameterType = typeof(int?),
                    Position = 2,
                },
                new()
                {
                    Name = "UnresolvedIssueCount",
                    ParameterType = typeof(int?),
                    Position = 3,
                },
                new()
                {
                    Name = "BuildStage",
                    ParameterType = typeof(string),
                    Position = 4,
                },
                new()
                {
                    Name = "TotalPackages",
                    ParameterType = typeof(int?),
                    Position = 5,
                },
            };
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IEnumerable<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo>>? _IEnumerableAuditVulnerabilityInfo;
        /// <summary>
        /// Cached metadata for the sequence of vulnerability records, the second entry type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IEnumerable<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo>> IEnumerableAuditVulnerabilityInfo => _IEnumerableAuditVulnerabilityInfo ?? (_IEnumerableAuditVulnerabilityInfo = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IEnumerable<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IEnumerable<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo>)));

        /// <summary>
        /// Collection metadata for IEnumerable&lt;AuditVulnerabilityInfo&gt;. ObjectCreator is
        /// null, so the library supplies the instance when reading, and writing can use
        /// IEnumerableAuditVulnerabilityInfoSerializeHandler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IEnumerable<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo>> Create_IEnumerableAuditVulnerabilityInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IEnumerable<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IEnumerable<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo>>? jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IEnumerable<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IEnumerableAuditVulnerabilityInfoSerializeHandler
                };

                // The second type argument names the element type. Its metadata is resolved
                // through the options, and so through this context's AuditVulnerabilityInfo entry.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IEnumerable<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo>, global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Enumerates the sequence once and writes each element with the object handler. An empty
        /// sequence produces [], and a null element produces null inside the array. A lazily built
        /// sequence is evaluated at this point, so any exception it throws surfaces during writing.
        /// </summary>
        private void IEnumerableAuditVulnerabilityInfoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IEnumerable<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo element in value)
            {
                AuditVulnerabilityInfoSerializeHandler(writer, element);
            }

            writer.WriteEndArray();
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<int>>? _IReadOnlyListInt32;
        /// <summary>
        /// Cached metadata for the AffectedPackages list type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<int>> IReadOnlyListInt32 => _IReadOnlyListInt32 ?? (_IReadOnlyListInt32 = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<int>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<int>)));

        /// <summary>
        /// The resolver matches by exact type, so this entry serves only members declared as
        /// IReadOnlyList&lt;int&gt;, not List&lt;int&gt; or int[].
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<int>> Create_IReadOnlyListInt32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<int>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<int>>? jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<int>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListInt32SerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<int>, int>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Writes only the array value, because AuditVulnerabilityInfoSerializeHandler has already
        /// written the key. A list [3, 7] becomes [3,7], an empty list becomes [], and a null list
        /// writes null when called directly.
        /// </summary>
        private void IReadOnlyListInt32SerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<int>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (int element in value)
            {
                // Ints are written directly with WriteNumberValue, so an int converter in the
                // options does not affect list elements, unlike the BuildAnalysisData counts.
                writer.WriteNumberValue(element);
            }

            writer.WriteEndArray();
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime>? _DateTime;
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime> DateTime => _DateTime ?? (_DateTime = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime>)Options.GetTypeInfo(typeof(global::System.DateTime)));

        /// <summary>
        /// No member is a plain DateTime. The nullable form resolves its underlying converter
        /// through the options, which can reach this entry. The built-in converter writes ISO 8601
        /// text.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime> Create_DateTime(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTime>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTime>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DateTimeConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime?>? _NullableDateTime;
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime?> NullableDateTime => _NullableDateTime ?? (_NullableDateTime = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime?>)Options.GetTypeInfo(typeof(global::System.DateTime?)));

        /// <summary>
        /// Backs LastAnalyzedDate, Published and Withdrawn, and the NullableDateTime property the
        /// handlers write them with.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime?> Create_NullableDateTime(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTime?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime?>? jsonTypeInfo))
            {
                // Wraps the DateTime converter that the options resolve, so a custom DateTime
                // converter governs these nullable dates too.
                global::System.Text.Json.Serialization.JsonConverter<global::System.DateTime?> valueConverter = (global::System.Text.Json.Serialization.JsonConverter<global::System.DateTime?>)global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.DateTime>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTime?>(options, valueConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>? _Int32;
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Int32 => _Int32 ?? (_Int32 = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int)));

        /// <summary>
        /// Underlying int metadata, needed when the options resolve the converter that int? wraps.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Create_Int32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?>? _NullableInt32;
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> NullableInt32 => _NullableInt32 ?? (_NullableInt32 = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?>)Options.GetTypeInfo(typeof(int?)));

        /// <summary>
        /// Backs IssueCount, UnresolvedIssueCount and TotalPackages, and the NullableInt32 property
        /// the BuildAnalysisData handler uses to write them.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> Create_NullableInt32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter<int?> valueConverter = (global::System.Text.Json.Serialization.JsonConverter<int?>)global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<int>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int?>(options, valueConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string?>? _String;
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string?> String => _String ?? (_String = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string?>)Options.GetTypeInfo(typeof(string)));

        /// <summary>
        /// Shared by every string member and string constructor parameter in the three entry types.
        /// A custom string converter in options.Converters would take over all of them at once.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string?> Create_String(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string?> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string?>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// When a converter in options.Converters accepts TJsonMetadataType, returns true with
        /// value metadata built around it. The caller then skips its own object or collection
        /// description, so a custom converter for AuditPackageInput replaces the property list, the
        /// creator and the handler together. On false, jsonTypeInfo is null and the caller builds
        /// its own metadata.
        /// </summary>
        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            global::System.Text.Json.Serialization.JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null;
            return false;
        }

        /// <summary>
        /// Scans options.Converters in list order and stops at the first converter whose CanConvert
        /// accepts the type. If two added converters both handle decimal, the one added first wins.
        /// The null-conditional check skips null entries, and the method returns null when nothing
        /// matches.
        /// </summary>
        private static global::System.Text.Json.Serialization.JsonConverter? GetRuntimeConverterForType(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                global::System.Text.Json.Serialization.JsonConverter? converter = options.Converters[i];
                if (converter?.CanConvert(type) == true)
                {
                    // CanConvert has just been checked, so ExpandConverter is told not to check it
                    // again.
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns a plain converter unchanged. A factory is replaced by the concrete converter it
        /// creates for the type. With validateCanConvert left true, it first rejects a converter
        /// that does not accept the type.
        /// </summary>
        private static global::System.Text.Json.Serialization.JsonConverter ExpandConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new global::System.InvalidOperationException($"The converter '{converter.GetType()}' is not compatible with the type '{type}'.");
            }

            if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                // A factory that returns null or another factory cannot serve the type directly,
                // so this throws InvalidOperationException naming the factory.
                if (converter is null or global::System.Text.Json.Serialization.JsonConverterFactory)
                {
                    throw new global::System.InvalidOperationException($"The converter '{factory.GetType()}' cannot return null or a JsonConverterFactory instance.");
                }
            }

            return converter;
        }

        /// <inheritdoc/>
        public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
        {
            // Looks up through the options, which call back into the explicit resolver below. The
            // result is null when the options cannot produce metadata for the type.
            Options.TryGetTypeInfo(type, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? info);
            return info;
        }

        /// <summary>
        /// Dispatches on exact type equality across twelve types and returns new metadata from the
        /// matching Create_ method; the options cache what it returns. Any other type yields null,
        /// including derived types and other collection shapes, and that null is an ordinary result
        /// rather than an error.
        /// </summary>
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            // Each branch passes the options of the caller that asked, so the metadata is built
            // against those options and not against this instance's Options property.
            if (type == typeof(decimal))
            {
                return Create_Decimal(options);
            }

            if (type == typeof(decimal?))
            {
                return Create_NullableDecimal(options);
            }

            if (type == typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditPackageInput))
            {
                return Create_AuditPackageInput(options);
            }

            if (type == typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo))
            {
                return Create_AuditVulnerabilityInfo(options);
            }

            if (type == typeof(global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.BuildAnalysisData))
            {
                return Create_BuildAnalysisData(options);
            }

            if (type == typeof(global::System.Collections.Generic.IEnumerable<global::Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca.AuditVulnerabilityInfo>))
            {
                return Create_IEnumerableAuditVulnerabilityInfo(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<int>))
            {
                return Create_IReadOnlyListInt32(options);
            }

            if (type == typeof(global::System.DateTime))
            {
                return Create_DateTime(options);
            }

            if (type == typeof(global::System.DateTime?))
            {
                return Create_NullableDateTime(options);
            }

            if (type == typeof(int))
            {
                return Create_Int32(options);
            }

            if (type == typeof(int?))
            {
                return Create_NullableInt32(options);
            }

            if (type == typeof(string))
            {
                return Create_String(options);
            }

            return null;
        }

        /// <summary>
        /// Keys for the serialize handlers, encoded once when the type is initialized so that
        /// writes can skip escaping. They are literal camelCase spellings that do not depend on
        /// PropertyNamingPolicy. Renaming a C# property or changing the policy leaves these keys
        /// unchanged unless they are edited here as well.
        /// </summary>
        private static readonly global::System.Text.Json.JsonEncodedText PropName_type = global::System.Text.Json.JsonEncodedText.Encode("type");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_name = global::System.Text.Json.JsonEncodedText.Encode("name");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_group = global::System.Text.Json.JsonEncodedText.Encode("group");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_version = global::System.Text.Json.JsonEncodedText.Encode("version");
        /// <summary>
        /// Keys for AuditVulnerabilityInfo, listed in the order its handler writes them.
        /// </summary>
        private static readonly global::System.Text.Json.JsonEncodedText PropName_id = global::System.Text.Json.JsonEncodedText.Encode("id");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_affectedPackages = global::System.Text.Json.JsonEncodedText.Encode("affectedPackages");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_summary = global::System.Text.Json.JsonEncodedText.Encode("summary");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_published = global::System.Text.Json.JsonEncodedText.Encode("published");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_withdrawn = global::System.Text.Json.JsonEncodedText.Encode("withdrawn");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_details = global::System.Text.Json.JsonEncodedText.Encode("details");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_cve = global::System.Text.Json.JsonEncodedText.Encode("cve");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_cvss = global::System.Text.Json.JsonEncodedText.Encode("cvss");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_numericCvss = global::System.Text.Json.JsonEncodedText.Encode("numericCvss");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_severity = global::System.Text.Json.JsonEncodedText.Encode("severity");
        /// <summary>
        /// Keys for BuildAnalysisData start here. Each must equal the camelCase form of its
        /// property's PropertyName, because the property metadata derives its key separately
        /// through the policy.
        /// </summary>
        private static readonly global::System.Text.Json.JsonEncodedText PropName_lastAnalyzedDate = global::System.Text.Json.JsonEncodedText.Encode("lastAnalyzedDate");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_statusCode = global::System.Text.Json.JsonEncodedText.Encode("statusCode");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_issueCount = global::System.Text.Json.JsonEncodedText.Encode("issueCount");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_unresolvedIssueCount = global::System.Text.Json.JsonEncodedText.Encode("unresolvedIssueCount");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_statusText = global::System.Text.Json.JsonEncodedText.Encode("statusText");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_buildStage = global::System.Text.Json.JsonEncodedText.Encode("buildStage");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_totalPackages = global::System.Text.Json.JsonEncodedText.Encode("totalPackages");
    }

#nullable disable
}

#pragma warning restore CS0162 // Unreachable code
#pragma warning restore CS0219 // Variable is assigned but its value is never used
#pragma warning restore CS8637 // The left-hand side of a coalescing assignment is null.
