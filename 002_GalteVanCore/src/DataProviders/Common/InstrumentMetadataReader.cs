using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace GalteVan.Core.DataProviders.Common;

/// <summary>
/// Reads the fields a provider stored about an instrument: the public properties of the provider
/// object, when one is given, and the leaf elements of the instrument's ProviderData XML. Names
/// are matched ignoring case; the first value found for a name wins, object properties first.
/// </summary>
public static class InstrumentMetadataReader
{
    public static IReadOnlyDictionary<string, string> Read(object providerInstrument, string providerData)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (providerInstrument != null)
        {
            foreach (var property in providerInstrument.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                object value = property.GetValue(providerInstrument);
                if (value != null && (value is string || value is IConvertible) && !fields.ContainsKey(property.Name))
                {
                    fields[property.Name] = Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(providerData))
        {
            try
            {
                foreach (var element in XDocument.Parse(providerData).Descendants().Where(element => !element.HasElements))
                {
                    fields.TryAdd(element.Name.LocalName, element.Value);
                }
            }
            catch (System.Xml.XmlException)
            {
                // Provider data that is not XML carries no readable fields.
            }
        }

        return fields;
    }

    /// <summary>
    /// The first non-blank value among the names, in the order given; null when none has one.
    /// </summary>
    public static string GetFirst(IReadOnlyDictionary<string, string> fields, params string[] names)
    {
        if (fields == null || names == null)
        {
            return null;
        }

        foreach (string name in names)
        {
            if (name != null && fields.TryGetValue(name, out string value) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }
}
