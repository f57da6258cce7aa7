/*
 * Narrows the dropdown choices of a PriceType property: the converter takes every value the base
 * enum converter offers and drops those listed on the property's ExcludePriceTypeAttribute, so a
 * property without that attribute shows the full list.
 */
using System;
using System.ComponentModel;
using System.Linq;
using GalteVan.Core.Attributes;
using GalteVan.Core.Enums;

namespace GalteVan.Core.CustomProperties.Converters
{
    public class ExcludePriceTypeConverter : EnumConverter
    {
        public ExcludePriceTypeConverter() : base(typeof(PriceType)) { }

        public override System.ComponentModel.TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            var baseValues = base.GetStandardValues(context);
            var excludeTypes = context.PropertyDescriptor.Attributes
                .OfType<ExcludePriceTypeAttribute>()
                .FirstOrDefault()?.Exclude ?? Array.Empty<PriceType>();

            // Except keeps the base order of the remaining values and also drops any duplicates.
            var filteredValues = baseValues.Cast<PriceType>().Except(excludeTypes).ToList();

            var standardValues = new System.ComponentModel.TypeConverter.StandardValuesCollection(filteredValues);

            // The filtered set is also stored in the converter's Values cache.
            this.Values = standardValues;

            return standardValues;
        }
    }

}
