/*
 * Loads a typed settings object from a JSON file in the executable's directory, named after the
 * process unless a name is given. The static constructor sets strict deserialization options and
 * records the process path, throwing if no path is available. LoadSettings reads the file,
 * deserializes it and optionally validates the result, wrapping most failures in
 * AppSettingsInvalidException.
 */
using System.Buffers;
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace SYSARO.HzzoAgentLib;

public static class SettingsManagement
{
    static SettingsManagement()
    {
        // Trailing commas are allowed and fields are included. Unknown JSON members are rejected,
        // and enums are read by name. Non-optional constructor parameters are treated as required.
        // Members marked JsonIgnore are removed from the contract entirely.
        m_deserializationOptions = new()
        {
            AllowTrailingCommas = true,
            RespectRequiredConstructorParameters = true,
            IncludeFields = true,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            TypeInfoResolver = new RemoveJsonIgnoredPropertiesResolver(),
            Converters =
            {
                new JsonStringEnumConverter()
            }
        };

        // This runs once per process. If it throws, the type fails to initialize, and every later
        // use of SettingsManagement throws TypeInitializationException.
        ProcessPath = Environment.ProcessPath ?? throw new ProcessPathUnavailableException();
    }

/// <summary>
/// The file is always looked for in the executable's directory, even when settingsName is given.
/// For example, C:\App\agent.exe with no name gives agent.settings.json, while /opt/app/agent.v2 on
/// another system gives agent.v2.settings.json.
/// </summary>
public static void LoadSettings<T>(string? settingsName, Action<T>? validateFn, out T settings) where T: class
    {
        // Only a Windows executable has an extension; elsewhere the dots belong to the name.
        string filename = (settingsName ?? (OperatingSystem.IsWindows() ? Path.GetFileNameWithoutExtension(ProcessPath) : Path.GetFileName(ProcessPath))) + '.' + SETTINGS_EXT;
        // EnvironmentException passes through unchanged. Any other exception, including one thrown
        // by validateFn, is wrapped with the file name and the original as its cause.
        try
        {
            if (!Auxiliary.ReadTextFile(Path.Combine(Path.GetDirectoryName(ProcessPath)!, filename), out var json))
            {
                throw new AppSettingsFileMissingException(filename);
            }

            var result = JsonSerializer.Deserialize<T>(json, m_deserializationOptions);
            // A JSON literal null deserializes to null for a reference type, so it is rejected
            // here.
            if (null == result)
            {
                throw new AppSettingsInvalidException(filename);
            }
            settings = result;

            if (validateFn != null)
            {
                validateFn(settings);
            }
        }
        catch (EnvironmentException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new AppSettingsInvalidException(filename, ex);
        }
    }

    /// <summary>
    /// This field is public and writable, so assigning it changes where later LoadSettings calls
    /// look.
    /// </summary>
    public static string ProcessPath;

    private const string SETTINGS_EXT = "settings.json";
    private static readonly JsonSerializerOptions m_deserializationOptions;

    /// <summary>
    /// The loop runs from the end so that RemoveAt does not shift entries still to be visited. Only
    /// object contracts have properties to prune. Removing a property, rather than leaving it
    /// ignored, drops it from the contract, so under Disallow a JSON member of that name counts as
    /// unknown.
    /// </summary>
    private sealed class RemoveJsonIgnoredPropertiesResolver : DefaultJsonTypeInfoResolver
    {
        public override JsonTypeInfo GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            var typeInfo = base.GetTypeInfo(type, options);

            if (typeInfo.Kind != JsonTypeInfoKind.Object)
            {
                return typeInfo;
            }

            for (int i = typeInfo.Properties.Count - 1; i >= 0; --i)
            {
                var propertyInfo = typeInfo.Properties[i];
                if (propertyInfo.AttributeProvider is MemberInfo memberInfo
                    && 0 < memberInfo.GetCustomAttributes(typeof(JsonIgnoreAttribute), true).Length)
                {
                    typeInfo.Properties.RemoveAt(i);
                }
            }

            return typeInfo;
        }
    }
}
