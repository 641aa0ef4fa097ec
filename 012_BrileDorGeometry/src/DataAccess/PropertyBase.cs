using System;
using System.Globalization;

namespace BrileDor.Geometry.DataAccess
{
    /// <summary>
    /// A "property" line of a PLY header: its name and the CLR type of its PLY type name.
    /// </summary>
    internal class PropertyBase
    {
        public PropertyBase(string name, string typeName)
        {
            Name = name;
            DataType = ToType(typeName);
        }

        public string Name { get; }

        public Type DataType { get; }

        protected static Type ToType(string typeName)
        {
            switch (typeName.ToLower())
            {
                case "char": case "int8": return typeof(sbyte);
                case "uchar": case "uint8": return typeof(byte);
                case "short": case "int16": return typeof(short);
                case "ushort": case "uint16": return typeof(ushort);
                case "int": case "int32": return typeof(int);
                case "uint": case "uint32": return typeof(uint);
                case "float": case "float32": return typeof(float);
                case "double": case "float64": return typeof(double);
                default: throw new FormatException("unknown PLY type " + typeName);
            }
        }

        /// <summary>
        /// Parses an ASCII value written as the given type.
        /// </summary>
        public double Convert(Type type, string text)
        {
            return System.Convert.ToDouble(System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// A "property list" line: a count of countType followed by that many items of DataType.
    /// </summary>
    internal class ListProperty : PropertyBase
    {
        public Type countType;

        public ListProperty(string name, string countTypeName, string typeName)
            : base(name, typeName)
        {
            countType = ToType(countTypeName);
        }
    }
}
