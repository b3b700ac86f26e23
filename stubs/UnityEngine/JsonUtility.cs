// Stand-in for the Unity engine: JsonUtility over Newtonsoft.Json, with the engine's rules (public or [SerializeField] fields of [Serializable] types, no properties, no dictionaries).
#pragma warning disable SYSLIB0050
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings Compact = MakeSettings(Formatting.None);
        private static readonly JsonSerializerSettings Pretty = MakeSettings(Formatting.Indented);

        /// <summary>The name a field is written under: a stand-in's auto-property (BoneWeight's weight0, a renderer's sharedMesh) under the property's name.</summary>
        internal static string SerializedName(string fieldName)
        {
            return fieldName.StartsWith("<", StringComparison.Ordinal) ? fieldName.Substring(1, fieldName.IndexOf('>') - 1) : fieldName;
        }

        private static JsonSerializerSettings MakeSettings(Formatting formatting) => new JsonSerializerSettings
        {
            ContractResolver = new FieldsResolver(),
            Formatting = formatting,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            NullValueHandling = NullValueHandling.Include,
            FloatFormatHandling = FloatFormatHandling.Symbol,
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return string.Empty;
            }

            Type t = obj.GetType();
            if (t.IsPrimitive || obj is string || t.IsArray || t.IsEnum)
            {
                return "{}";
            }

            return JsonConvert.SerializeObject(obj, prettyPrint ? Pretty : Compact);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            if (typeof(Object).IsAssignableFrom(type))
            {
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            }

            try
            {
                return JsonConvert.DeserializeObject(json, type, Compact);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null)
            {
                return;
            }

            try
            {
                JsonConvert.PopulateObject(json, objectToOverwrite, Compact);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        private sealed class FieldsResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = new List<MemberInfo>();
                var chain = new List<Type>();
                for (Type t = objectType; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ScriptableObject) && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                {
                    chain.Insert(0, t);
                }

                foreach (Type t in chain)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsNotSerialized || f.IsLiteral || f.IsInitOnly && !t.IsValueType)
                        {
                            continue;
                        }

                        if (!(f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !(t.IsValueType && t.Assembly == typeof(Object).Assembly))
                        {
                            continue;
                        }

                        if (!Cloner.IsSerializableType(f.FieldType) || typeof(Object).IsAssignableFrom(f.FieldType))
                        {
                            continue;
                        }

                        members.Add(f);
                    }
                }

                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.PropertyName = SerializedName(member.Name);
                property.Ignored = false;
                property.Readable = true;
                property.Writable = true;
                property.DefaultValueHandling = DefaultValueHandling.Include;
                property.NullValueHandling = NullValueHandling.Include;
                property.ValueProvider = new NeverNull(property.ValueProvider, ((FieldInfo)member).FieldType);
                return property;
            }

            /// <summary>The engine writes a null string as "", a null array or list as [], a null serializable object as its defaults.</summary>
            private sealed class NeverNull : IValueProvider
            {
                private readonly IValueProvider m_Inner;
                private readonly Type m_Type;

                public NeverNull(IValueProvider inner, Type type)
                {
                    m_Inner = inner;
                    m_Type = type;
                }

                public void SetValue(object target, object value) => m_Inner.SetValue(target, value);

                public object GetValue(object target)
                {
                    object value = m_Inner.GetValue(target);
                    if (value != null)
                    {
                        return value;
                    }

                    if (m_Type == typeof(string))
                    {
                        return string.Empty;
                    }

                    if (m_Type.IsArray)
                    {
                        return Array.CreateInstance(m_Type.GetElementType(), 0);
                    }

                    if (m_Type.IsGenericType && m_Type.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        return Activator.CreateInstance(m_Type);
                    }

                    if (!m_Type.IsAbstract && !m_Type.IsInterface && m_Type.IsSerializable && m_Type.IsClass)
                    {
                        return Cloner.CreateLike(m_Type);
                    }

                    return null;
                }
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                if (!objectType.IsAbstract && !objectType.IsInterface)
                {
                    contract.OverrideCreator = null;
                    contract.DefaultCreator = () => Cloner.CreateLike(objectType);
                    contract.DefaultCreatorNonPublic = false;
                }

                return contract;
            }

            protected override JsonContract CreateContract(Type objectType)
            {
                if (objectType.IsValueType && !objectType.IsPrimitive && !objectType.IsEnum && objectType != typeof(decimal)
                    && (objectType.Assembly == typeof(Object).Assembly || objectType.IsSerializable) && Nullable.GetUnderlyingType(objectType) == null)
                {
                    return CreateObjectContract(objectType);
                }

                return base.CreateContract(objectType);
            }
        }
    }
}
