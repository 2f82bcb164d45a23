/*
 * Turns a method's parameter list into a JSON Schema object. BuildForMethod walks the parameters,
 * BuildForType maps each parameter type to a schema fragment, and TryGetEnumerableElementType
 * finds the element type of generic collections so array schemas can recurse into their items. A
 * PilotParamAttribute on a parameter adds a description and can override whether it is required,
 * and any type no rule matches becomes a plain object schema.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using PelveRio.AIConnector.Tools;

namespace PelveRio.AIConnector.Protocol;

/// <summary>
/// Builds a JSON Schema object (as JObject) from a tool method's
/// parameter list. Concise, not exhaustive — supports the primitive
/// types we use plus enums / arrays / nullable wrappers.
/// </summary>
internal static class JsonSchemaBuilder
{
    /// <summary>
    /// Example: (string path, int count = 5, CancellationToken ct) with no attributes yields a path
    /// property of type string and a count property of type integer, with required holding only
    /// path; the token is left out entirely.
    /// </summary>
    public static JObject BuildForMethod(MethodInfo method)
    {
        if (method == null) throw new ArgumentNullException(nameof(method));

        var properties = new JObject();
        var required = new JArray();

        foreach (var param in method.GetParameters())
        {
            // Skip framework-injected service params
            if (param.ParameterType == typeof(System.Threading.CancellationToken))
                continue;

            var paramSchema = BuildForType(param.ParameterType);
            var meta = param.GetCustomAttribute<PilotParamAttribute>();
            if (meta != null)
            {
                paramSchema["description"] = meta.Description;
            }

            properties[param.Name!] = paramSchema;

            // The attribute's Required value wins when it yields one; otherwise a parameter is
            // required exactly when it has no default value.
            bool isRequired = meta?.Required ?? !param.HasDefaultValue;
            if (isRequired)
                required.Add(param.Name);
        }

        var schema = new JObject
        {
            ["type"] = "object",
            ["properties"] = properties,
        };
        // The required key is written only when at least one parameter is required, so an
        // all-optional method gets none.
        if (required.Count > 0)
        {
            schema["required"] = required;
        }

        return schema;
    }

    public static JObject BuildForType(Type type)
    {
        if (type == null) throw new ArgumentNullException(nameof(type));

        // Unwrap Nullable<T>
        var underlying = Nullable.GetUnderlyingType(type);
        // Unwrapping first lets int? produce the same integer schema as int.
        if (underlying != null) type = underlying;

        // String
        if (type == typeof(string))
            return new JObject { ["type"] = "string" };

        // Bool
        if (type == typeof(bool))
            return new JObject { ["type"] = "boolean" };

        // Integer family
        if (type == typeof(int) || type == typeof(long) || type == typeof(short)
            || type == typeof(byte) || type == typeof(sbyte)
            || type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort))
            return new JObject { ["type"] = "integer" };

        // Floating point family
        if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
            return new JObject { ["type"] = "number" };

        // Enum — must come before generic IEnumerable check
        if (type.IsEnum)
        {
            // Enum names are listed, not their numeric values; enum Level { Low, High } gives type
            // string with enum [Low, High].
            var enumVals = new JArray();
            foreach (var name in Enum.GetNames(type))
                enumVals.Add(name);
            return new JObject { ["type"] = "string", ["enum"] = enumVals };
        }

        // IEnumerable<T> / arrays / List<T>
        if (type.IsArray)
        {
            // Recursion handles nested arrays: int[][] gives an array whose items are an array of
            // integers.
            var elementType = type.GetElementType() ?? typeof(object);
            return new JObject
            {
                ["type"] = "array",
                ["items"] = BuildForType(elementType)
            };
        }

        // Covers List<T>, IEnumerable<T> and other generic collections; Dictionary<string, int>
        // yields items built for KeyValuePair, which falls through to object.
        var enumerableElement = TryGetEnumerableElementType(type);
        if (enumerableElement != null)
        {
            return new JObject
            {
                ["type"] = "array",
                ["items"] = BuildForType(enumerableElement)
            };
        }

        // Reached only by collections with no generic IEnumerable<T>, such as ArrayList, so the
        // items are an untyped object.
        if (typeof(IEnumerable).IsAssignableFrom(type) && type != typeof(string))
        {
            return new JObject
            {
                ["type"] = "array",
                ["items"] = new JObject { ["type"] = "object" }
            };
        }

        // Fallback: treat as object.
        return new JObject { ["type"] = "object" };
    }

    /// <summary>
    /// Checks the type itself first, because IEnumerable&lt;T&gt; does not list itself among its
    /// own interfaces; otherwise returns the argument of the first generic IEnumerable&lt;T&gt;
    /// from GetInterfaces, or null when there is none.
    /// </summary>
    private static Type? TryGetEnumerableElementType(Type type)
    {
        // Direct generic enumerable: IEnumerable<int>
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
        {
            return type.GetGenericArguments()[0];
        }

        // Implements IEnumerable<T> via interface
        foreach (var iface in type.GetInterfaces())
        {
            if (iface.IsGenericType && iface.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            {
                return iface.GetGenericArguments()[0];
            }
        }
        return null;
    }
}
