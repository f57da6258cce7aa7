using GalteVan.Core.Enums;
using System;

namespace GalteVan.Core.DataCalc
{
    public class BarSeries
    {
        public BarSeries(DataCalcContext dataCalcContext)
        {
            DataCalcContext = dataCalcContext;
        }

        protected DataCalcContext DataCalcContext { get; set; }

        /// <summary>
        /// Maps a series index to a bar number. A positive cached value in CurrentBarsBySeries
        /// wins. Otherwise index 0 gives the primary CurrentBar, and other indexes are computed for
        /// the extra series.
        /// </summary>
        public virtual int this[int index]
        {
            get
            {
                //Трактовка индекса для нескольких серий в рамках одного бара
                if ((DataCalcContext?.CurrentBarsBySeries is not null) &&
                    index >= 0 && index < DataCalcContext.CurrentBarsBySeries.Length &&
                    DataCalcContext.CurrentBarsBySeries[index] > 0)
                {
                    var res = DataCalcContext.CurrentBarsBySeries[index];
                    return res;
                }

                if (index == 0)
                {
                    return DataCalcContext.CurrentBar;
                }

                return GetExtraSeriesCandleIndex(index);
            }
        }

        /// <summary>
        /// Extra series number is index - 1. Returns the 1-based position of the last extra candle
        /// whose ct is not after the current primary candle's ct, or 0 if there is none. Example:
        /// extra ct at 9:00, 10:00 and 11:00, primary ct 10:30, LastIndex 0. The loop passes 0 and
        /// 1 and stops at 2, so the result is 2.
        /// </summary>
        protected int GetExtraSeriesCandleIndex(int index)
        {
            //Присоединение дополнительных серий обрабатывается здесь
            //На выходе должен быть Index, по которому можно в массиве "гарантированно" получить
            //серию со временем не позже текущего бара
            var idx = index - 1;

            // CurrentBar is treated as 1-based, hence the - 1.
            var currentCandle = DataCalcContext.Candles[DataCalcContext.CurrentBar - 1];
            var exDateTime = currentCandle.ct;
            // The scan resumes from the stored LastIndex, so successive calls only move forward.
            // This relies on the extra candles being in time order.
            int currentIndex = DataCalcContext.ExtraDataSeries[idx].LastIndex;
           
            
            if (currentIndex == -1)
            {   
            	// при первом открытии теперь после фильра  (вначале расчета) currentIndex получается равным -1 - приходится снова вернуть в 0
            	currentIndex = 0;
            }
        
            var exIndex = currentIndex;
            var success = false;
            var count = DataCalcContext.ExtraDataSeries[idx].Candles.Count;
            var currentDay = true;

            while (exIndex < count && DataCalcContext.ExtraDataSeries[idx].Candles[exIndex].ct <= exDateTime)
            {
                var timeX = DataCalcContext.ExtraDataSeries[idx].Candles[exIndex].ct.ToUniversalTime().Date;
                var timeY = exDateTime.ToUniversalTime().Date;
                if (timeX == timeY)
                {
                    currentDay = false;
                }

                exIndex++;
                success = true;
                // Stops at the end of the list so exIndex never reads past Candles.
                if (exIndex >= count) break;

                continue;
            }      

            if (success)
            {
                currentIndex = exIndex - 1;
                if (currentIndex < 0) { return 0; }
                DataCalcContext.ExtraDataSeries[idx].LastIndex = currentIndex; //запоминаем последнюю позицию
            }
            else 	// не нашел в доп серии подходящий (прошлый) бар,  - возвращаем 0
            {
                return 0;
            }

            // For Day and Month series, a matched candle on the same UTC date as the current bar
            // is not yet usable, so the index steps back to the previous period. If there is none,
            // 0 is returned.
            if (DataCalcContext.ExtraDataSeries[idx].DataSeriesType == DataSeriesType.Day || 
                DataCalcContext.ExtraDataSeries[idx].DataSeriesType == DataSeriesType.Month)
            {	// проверка для дневных, месячных данных (нужно иметь бар за предыдущий день)
                if (!currentDay)
                {
                    if ((currentIndex - 1) >= 0)
                        currentIndex--;
                    else
                    {
                        return 0;
                    }
                }
            }

            return currentIndex+1;
        }
    }
}
