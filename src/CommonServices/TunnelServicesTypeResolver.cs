using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;

namespace S7O.CommonServices
{
    /// <summary>
    /// Lets parameters typed object carry the types of this assembly (and arrays of them): they are
    /// written under their data contract name (Mono writes that name without asking the resolver)
    /// and resolved by the full name that it gives; every other type goes to the known-type resolver.
    /// </summary>
    public class TunnelServicesTypeResolver : DataContractResolver
    {
        private const string CONTRACT_NAMESPACE = "http://schemas.datacontract.org/2004/07/";
        private const string ARRAY_PREFIX = "ArrayOf";
        private static readonly Assembly s_Assembly = typeof(TunnelServicesTypeResolver).Assembly;

        public override bool TryResolveType(Type type, Type declaredType, DataContractResolver knownTypeResolver,
                                            out XmlDictionaryString typeName, out XmlDictionaryString typeNamespace)
        {
            var elementType = type.IsArray ? type.GetElementType() : type;
            if (elementType.Assembly == s_Assembly)
            {
                var dictionary = new XmlDictionary();
                typeName = dictionary.Add(type.IsArray ? ARRAY_PREFIX + elementType.Name : type.Name);
                typeNamespace = dictionary.Add(CONTRACT_NAMESPACE + elementType.Namespace);
                return true;
            }

            return knownTypeResolver.TryResolveType(type, declaredType, null, out typeName, out typeNamespace);
        }

        public override Type ResolveName(string typeName, string typeNamespace, Type declaredType,
                                         DataContractResolver knownTypeResolver)
        {
            if (typeNamespace != null && typeNamespace.StartsWith(CONTRACT_NAMESPACE, StringComparison.Ordinal))
            {
                var isArray = typeName.StartsWith(ARRAY_PREFIX, StringComparison.Ordinal);
                var type = s_Assembly.GetType(typeNamespace.Substring(CONTRACT_NAMESPACE.Length) + "."
                                              + (isArray ? typeName.Substring(ARRAY_PREFIX.Length) : typeName));
                if (type != null)
                {
                    return isArray ? type.MakeArrayType() : type;
                }
            }

            return knownTypeResolver.ResolveName(typeName, typeNamespace, declaredType, null);
        }
    }
}
