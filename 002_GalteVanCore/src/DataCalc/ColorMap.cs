using System.Windows.Media;

namespace GalteVan.Core.DataCalc
    {
    /// <summary>
    /// Цветовая карта - даыет возможность выдавать цвет для определеннной позиции в массиве данных
    /// </summary>
    public class ColorMap : PositionBasedMap<Brush>
        {
        /// <summary>
        /// Colour per data position. All behaviour comes from PositionBasedMap.
        /// </summary>
        public ColorMap(DataCalcContext dataCalcContext) : base(dataCalcContext)
            {                                              
            }
            
        }
    }
