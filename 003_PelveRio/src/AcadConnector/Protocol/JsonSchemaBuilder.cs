/*
 * Turns a reflected method signature into a JSON-Schema object. BuildForMethod walks the
 * parameters, asks BuildForType for each one's schema, adds any PilotParam description and
 * collects the names of required parameters. BuildForType maps CLR types to schema types and
 * recurses into array and sequence element types, using TryGetEnumerableElementType to find the
 * item type of generic sequences. Any type it does not recognise becomes a plain object schema.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Linq;
using PelveRio.AcadConnector.Tools;

namespace PelveRio.AcadConnector.Protocol;

/// <summary>
/// Generates a JSON-Schema object for a tool method's parameters by
/// reflecting over the method signature, producing an MCP-compatible
/// inputSchema for a tool.
/// </summary>
internal static class JsonSchemaBuilder
{
    public static JObject BuildForMethod(MethodInfo method)
    {
        if (method is null) throw new ArgumentNullException(nameof(method));
        var properties = new JObject();
        var required = new JArray();
        foreach (var p in method.GetParameters())
        {
            // CancellationToken parameters are left out of the schema, so clients never see or
            // supply them.
            if (p.ParameterType == typeof(System.Threading.CancellationToken)) continue;
            var schema = BuildForType(p.ParameterType);
            var attr = p.GetCustomAttribute<PilotParamAttribute>();
            if (attr is not null)
                schema["description"] = attr.Description;
            properties[p.Name!] = schema;
            // An attribute's Required flag overrides the signature. Without an attribute, a
            // parameter is required only when it has no default value, so (string handle, int
            // limit = 10) yields required [handle].
            bool isRequired = attr is not null ? attr.Required : !p.HasDefaultValue;
            if (isRequired) required.Add(p.Name!);
        }
        var result = new JObject
        {
            ["type"] = "object",
            ["properties"] = properties,
        };
        // The required key is written only when it has entries, so a method with no parameters
        // produces just type and properties.
        if (required.Count > 0) result["required"] = required;
        return result;
    }

    public static JObject BuildForType(Type type)
    {
        if (type is null) throw new ArgumentNullException(nameof(type));
        // Nullable<T> is treated as T, so int? maps to integer and nullability is not expressed in
        // the schema.
        var underlying = Nullable.GetUnderlyingType(type);
        if (underlying is not null) type = underlying;

        if (type == typeof(string)) return new JObject { ["type"] = "string" };
        if (type == typeof(bool)) return new JObject { ["type"] = "boolean" };
        if (type == typeof(int) || type == typeof(long) || type == typeof(short)
            || type == typeof(byte) || type == typeof(sbyte) || type == typeof(uint)
            || type == typeof(ulong) || type == typeof(ushort))
            return new JObject { ["type"] = "integer" };
        if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
            return new JObject { ["type"] = "number" };
        // Enums become string schemas that list the member names, not their numeric values.
        if (type.IsEnum)
        {
            var names = new JArray();
            foreach (var n in Enum.GetNames(type)) names.Add(n);
            return new JObject { ["type"] = "string", ["enum"] = names };
        }
        if (type.IsArray)
        {
            var elem = type.GetElementType() ?? typeof(object);
            return new JObject { ["type"] = "array", ["items"] = BuildForType(elem) };
        }
        // Strings implement IEnumerable<char>, but the string check above returns first. A
        // List<int> resolves here to an array of integer.
        var enumerableElement = TryGetEnumerableElementType(type);
        if (enumerableElement is not null)
            return new JObject { ["type"] = "array", ["items"] = BuildForType(enumerableElement) };
        // Non-generic collections such as ArrayList become arrays of untyped objects.
        if (typeof(IEnumerable).IsAssignableFrom(type) && type != typeof(string))
            return new JObject { ["type"] = "array", ["items"] = new JObject { ["type"] = "object" } };
        return new JObject { ["type"] = "object" };
    }

    private static Type? TryGetEnumerableElementType(Type type)
    {
        // GetInterfaces does not include the type itself, so an IEnumerable<T> passed in directly
        // is caught here. Otherwise the first generic IEnumerable interface that reflection lists
        // wins.
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            return type.GetGenericArguments()[0];
        foreach (var iface in type.GetInterfaces())
        {
            if (iface.IsGenericType && iface.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                return iface.GetGenericArguments()[0];
        }
        return null;
    }
}
