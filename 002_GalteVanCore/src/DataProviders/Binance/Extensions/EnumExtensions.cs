using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.Binance.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Returns the EnumMember text of an enum value. Returns null when no declared member has
        /// the value's name, for example an undefined numeric value, or when the member has no
        /// attribute.
        /// </summary>
        public static string? GetEnumMemberValue<T>(T value) where T : struct, IConvertible
        {
            var memInfo = typeof(T)
                .GetTypeInfo()
                .DeclaredMembers
                .SingleOrDefault(x => x.Name == value.ToString());

            if (memInfo == null)
            {
                return null;
            }

            // get the attribute associated with Enum Value
            var attr = memInfo.GetCustomAttribute<EnumMemberAttribute>(false);

            // return back the value associated with predifined EnumMemberValue
            return attr?.Value;
        }
    }
}
