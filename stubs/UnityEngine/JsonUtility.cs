/*
 * Stand-in for the Unity engine's JsonUtility, handed on to System.Text.Json: public fields only,
 * with arrays, lists and structs inside them, and Dictionary fields, and fields of the scripts' own
 * classes and structs that lack [Serializable], left out as the engine's serializer leaves them out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions s_Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { KeepSerializedFields } }
        };

        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), s_Options);

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, s_Options);

        static void KeepSerializedFields(JsonTypeInfo info)
        {
            for (var i = info.Properties.Count - 1; i >= 0; i--)
                if (!(info.Properties[i].AttributeProvider is FieldInfo field) || typeof(IDictionary).IsAssignableFrom(field.FieldType) || !Serialized(field.FieldType))
                    info.Properties.RemoveAt(i);
        }

        static bool Serialized(Type type)
        {
            if (type.IsArray)
                type = type.GetElementType();
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                type = type.GetGenericArguments()[0];
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type.Namespace == "UnityEngine" || type.IsDefined(typeof(SerializableAttribute), false);
        }
    }
}
