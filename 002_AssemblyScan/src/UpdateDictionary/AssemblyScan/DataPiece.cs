/*
 * A small tagged value: each piece holds an unknown, string, integer or array marker. The marker
 * is set by a constructor or by CreateArray and does not change afterwards. Typed reads go through
 * AsString and AsInt, which check the marker first. Clone copies every field, so a copy can change
 * without affecting the original.
 */
using System;

namespace Melviren.UpdateDictionary.AssemblyScan
{
    public class DataPiece
    {
        public enum DataType
        {
            Unknown,
            String,
            Integer,
            Array
        }
        private DataType _myType;

        private string _asString;
        private int _asInt;
        private int _arrayId;

        /// <summary>
        /// Static, so array ids count up across all instances in the process: the first CreateArray
        /// gets 0 and the next gets 1. Clones keep the id, so a copied array still shows the same
        /// number.
        /// </summary>
        private static int _nextArrayId;

        public DataPiece Clone()
        {
            return new DataPiece()
            {
                _myType = this._myType,
                _asString = this._asString,
                _asInt = this._asInt,
                _arrayId = this._arrayId
            };
        }


        public DataType Type
        {
            get { return _myType; }
        }

        public DataPiece(string str)
        { _myType = DataType.String; _asString = str; }

        public DataPiece(int integer)
        { _myType = DataType.Integer; _asInt = integer; }

        public DataPiece()
        { _myType = DataType.Unknown; }

        public static DataPiece CreateArray()
        {
            return new DataPiece()
            {
                _myType = DataType.Array,
                _arrayId = _nextArrayId++
            };
        }

        /// <summary>
        /// Reading AsInt on a string piece throws InvalidOperationException naming both types,
        /// instead of returning a default.
        /// </summary>
        private void AssertType(DataType type)
        {
            if (_myType != type)
            {
                throw new InvalidOperationException(string.Format("Data type is {0}, not {1} as requested", _myType, type));
            }
        }


        public string AsString
        {
            get
            {
                AssertType(DataType.String);
                return _asString;
            }
        }

        public int AsInt
        {
            get
            {
                AssertType(DataType.Integer);
                return _asInt;
            }
        }

        public override string ToString()
        {
            switch (_myType)
            {
                case DataType.Unknown:
                    return "<unknown>";
                case DataType.String:
                    return "<string: " + _asString + ">";
                case DataType.Integer:
                    return "<int: " + _asInt + ">";
                case DataType.Array:
                    return "<array #" + _arrayId + ">";
                default:
                    return "<unrecognised type?!>";
            }
        }
    }
}
