/*
 * Holds the settings for a Rithmic connection: trading system, gateway, a market-data switch, user
 * credentials and the symbology display style, each grouped and ordered for display through
 * Display attributes. The generic enum converter turns enum values into their Display names and
 * parses text back into enum values. The three sealed converters only bind that generic base to
 * one enum each. Display names are read by reflection on every call, and nothing is cached.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Reflection;
using GalteVan.Core.Attributes;
using GalteVan.Core.DataProviders.Common;

namespace GalteVan.Core.DataProviders.Rithmic
{
    public sealed class RithmicConnectionOptions : ConnectionOptionsBase
    {
        /// <summary>
        /// The constructor sets paper trading and the Chicago gateway as defaults. The other
        /// properties keep their initializers, so market data starts enabled and the credentials
        /// start null.
        /// </summary>
        public RithmicConnectionOptions()
        {
            System = RithmicSystem.RithmicPaperTrading;
            Gateway = RithmicGateway.Chicago;
        }

        [CustomConnectionOption]
        [Display(Name = "System", GroupName = "Connection", Order = 0)]
        public RithmicSystem System { get; set; }

        [CustomConnectionOption]
        [Display(Name = "Gateway", GroupName = "Connection", Order = 1)]
        public RithmicGateway Gateway { get; set; } = RithmicGateway.Chicago;

        [CustomConnectionOption]
        [Display(Name = "Enable market data", GroupName = "Connection", Order = 2)]
        public bool EnableMarketData { get; set; } = true;

        [CustomConnectionOption]
        [Display(Name = "User ID", GroupName = "Credential", Order = 0)]
        public string UserName { get; set; }

        [CustomConnectionOption]
        [Display(Name = "Password", GroupName = "Credential", Order = 1)]
        public string Password { get; set; }

        /// <summary>
        /// BrowsableAttribute false keeps this flag out of property grids that honor it, unlike the
        /// displayed options around it.
        /// </summary>
        [Browsable(false)]
        public bool PlugInMode { get; set; }

        [CustomConnectionOption]
        [Display(Name = "Symbology display style", GroupName = "Instruments", Order = 0)]
        public RithmicSymbologyDisplayStyle SymbologyDisplayStyle { get; set; }
    }

    public sealed class RithmicSystemTypeConverter : RithmicDisplayEnumConverter<RithmicSystem>
    {
        public RithmicSystemTypeConverter()
        {
        }
    }

    public sealed class RithmicGatewayTypeConverter : RithmicDisplayEnumConverter<RithmicGateway>
    {
        public RithmicGatewayTypeConverter()
        {
        }
    }

    public sealed class RithmicSymbologyDisplayStyleTypeConverter : RithmicDisplayEnumConverter<RithmicSymbologyDisplayStyle>
    {
        public RithmicSymbologyDisplayStyleTypeConverter()
        {
        }
    }

    public abstract class RithmicDisplayEnumConverter<TEnum> : EnumConverter where TEnum : struct, System.Enum
    {
        protected RithmicDisplayEnumConverter()
            : base(typeof(TEnum))
        {
        }

        /// <summary>
        /// Only conversions of a TEnum value to string are handled here. For example, a member
        /// marked Display(Name = "X") becomes "X". Every other conversion goes to EnumConverter.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is TEnum enumValue)
            {
                return GetDisplayName(enumValue);
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }

        /// <summary>
        /// Scans the enum's public static fields, which are its members, and returns the first
        /// whose member name or Display name matches the text, ignoring case. Non-string input, or
        /// text that matches nothing, falls back to EnumConverter's own parsing.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string text)
            {
                foreach (FieldInfo field in typeof(TEnum).GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    if (string.Equals(field.Name, text, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(GetDisplayName(field), text, StringComparison.OrdinalIgnoreCase))
                    {
                        return field.GetValue(null);
                    }
                }
            }

            return base.ConvertFrom(context, culture, value);
        }

        /// <summary>
        /// For a defined value, value.ToString() gives the member name. For an undefined number or
        /// a combined flags value, GetField finds no field, so the result is an empty string.
        /// </summary>
        private static string GetDisplayName(TEnum value)
        {
            return GetDisplayName(typeof(TEnum).GetField(value.ToString()));
        }

        /// <summary>
        /// Fallback order: the DisplayAttribute's Name, then the member name if that Name is
        /// missing or null, then an empty string when there is no member.
        /// </summary>
        private static string GetDisplayName(MemberInfo member)
        {
            return member
                ?.GetCustomAttributes(typeof(DisplayAttribute), false)
                ?.OfType<DisplayAttribute>()
                ?.FirstOrDefault()?.Name ?? member?.Name ?? string.Empty;
        }
    }
}
