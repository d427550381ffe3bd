/*
 * Maps CLR types to SqlDbType values through a fixed lookup table that the static constructor
 * builds once. GetDbType first unwraps Nullable<T>, so int? and int give the same result. It then
 * looks the type up and throws for any type not in the table.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Resto.Front.Api.Spark130.FFD12.Plugin
{
    public static partial class SparkExtensions
    {
        internal static class SqlHelper
        {
            #region Static fields

            // Mappings to SqlDbTypes by native class types
            private static readonly Dictionary<Type, SqlDbType> TypeMap;

            #endregion

            #region Construction

            static SqlHelper()
            {
                // Keys are exact types: a derived type or an enum finds no entry. Note that
                // decimal maps to Money rather than Decimal.
                TypeMap = new Dictionary<Type, SqlDbType>
                    {
                        [typeof(string)] = SqlDbType.NVarChar,
                        [typeof(char[])] = SqlDbType.NVarChar,
                        [typeof(byte)] = SqlDbType.TinyInt,
                        [typeof(short)] = SqlDbType.SmallInt,
                        [typeof(int)] = SqlDbType.Int,
                        [typeof(long)] = SqlDbType.BigInt,
                        [typeof(byte[])] = SqlDbType.Image,
                        [typeof(bool)] = SqlDbType.Bit,
                        [typeof(DateTime)] = SqlDbType.DateTime2,
                        [typeof(DateTimeOffset)] = SqlDbType.DateTimeOffset,
                        [typeof(decimal)] = SqlDbType.Money,
                        [typeof(float)] = SqlDbType.Real,
                        [typeof(double)] = SqlDbType.Float,
                        [typeof(TimeSpan)] = SqlDbType.Time
                    };
            }

            #endregion

            #region Static methods

            /// <summary>
            ///     Get the corresponding SqlDbType for a given .NET class type
            /// </summary>
            public static SqlDbType GetDbType(Type clrType)
            {
                // GetUnderlyingType returns null for a non-nullable type, so the original is kept;
                // for example long? becomes long and maps to BigInt.
                clrType = Nullable.GetUnderlyingType(clrType) ?? clrType;
                if (TypeMap.ContainsKey(clrType))
                    return TypeMap[clrType];
                // A null clrType never reaches this line, because GetUnderlyingType throws
                // ArgumentNullException first.
                throw new ArgumentException(clrType.FullName + " is not a supported .NET class");
            }

            #endregion
        }
    }
}
