using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using Torritix.Asimov.FrameworkCore.Reflection;

namespace Torritix.Asimov.FrameworkCore.Serialization
{
    /// <summary>
    /// Leaves to the known-type resolver what it can name; any other type is written under its
    /// full CLR name with its assembly as the namespace, so a subtype that no known type lists
    /// still goes through.
    /// </summary>
    public sealed class GlobalDataContractResolver : DataContractResolver
    {
        public override bool TryResolveType(Type type, Type declaredType, DataContractResolver knownTypeResolver, out XmlDictionaryString typeName, out XmlDictionaryString typeNamespace)
        {
            if (knownTypeResolver.TryResolveType(type, declaredType, null, out typeName, out typeNamespace))
                return true;

            var dictionary = new XmlDictionary();
            typeName = dictionary.Add(XmlConvert.EncodeName(type.FullName));
            typeNamespace = dictionary.Add(XmlConvert.EncodeName(type.Assembly.FullName));
            return true;
        }

        public override Type ResolveName(string typeName, string typeNamespace, Type declaredType, DataContractResolver knownTypeResolver)
        {
            return knownTypeResolver.ResolveName(typeName, typeNamespace, declaredType, null)
                ?? TypeEx.GetType(Assembly.CreateQualifiedName(XmlConvert.DecodeName(typeNamespace), XmlConvert.DecodeName(typeName)), false);
        }
    }
}
