using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace SimpleSocket
{
    /// <summary>
    /// Lets BinaryFormatter build only the type that the reader asked for, the types that its
    /// serialized fields declare, and types derived from those. Data from the network cannot
    /// name any other type.
    /// </summary>
    class ExpectedTypeBinder : SerializationBinder
    {
        HashSet<Type> AllowedTypes = new HashSet<Type>();

        public ExpectedTypeBinder(Type expected)
        {
            Allow(expected);
        }

        void Allow(Type type)
        {
            while (type.IsArray)
                type = type.GetElementType();
            if (!AllowedTypes.Add(type))
                return;
            for (Type declaring = type; declaring != null; declaring = declaring.BaseType)
            {
                foreach (var field in declaring.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsNotSerialized)
                        Allow(field.FieldType);
                }
            }
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type = Type.GetType(typeName + ", " + assemblyName);
            if (type == null || !AllowedTypes.Any(allowed => allowed.IsAssignableFrom(type)))
                throw new SerializationException("The data holds a " + typeName + ", which was not expected.");
            return type;
        }
    }
}
