using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;

namespace Xlights.Utilities
{
    /// <summary>
    /// Lets a formatter reading a show or a playlist build only what those files hold: this
    /// program's and the drawing library's types, plain values and enums, and arrays, lists and
    /// dictionaries of them. Any other type stops the read.
    /// </summary>
    sealed class ShowFileBinder : SerializationBinder
    {
        static readonly Type[] Collections = { typeof(List<>), typeof(ObservableCollection<>), typeof(KeyValuePair<,>), typeof(SerializableDictionary<,>) };

        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type = Type.GetType(typeName + ", " + assemblyName);
            if (type == null || !IsAllowed(type))
                throw new SerializationException(string.Format("The file holds a type that is not part of a show: {0}", typeName));
            return type;
        }

        static bool IsAllowed(Type type)
        {
            if (type.IsArray)
                return IsAllowed(type.GetElementType());
            if (type.IsGenericType)
                return Collections.Contains(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsAllowed);
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(object)
                || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(TimeSpan)
                || type.Assembly == typeof(ShowFileBinder).Assembly || type.Assembly == typeof(DrawToolsLib.PropertiesGraphicsBase).Assembly;
        }
    }
}
