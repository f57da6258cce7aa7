/*
 * Holds the figures of one drawdown period as settable properties with no logic of its own. Values
 * stays null until a caller assigns a list.
 */
using System;
using System.Collections.Generic;

namespace GalteVan.Core.DataCalc.CalcStat
{
    public class DrawDown
    {

        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }

        public List<double> Values {  get; set; }

        public double PeriodMaxDrawDown { get; set; }
        public double DrawDownPeriodDays { get; set; }
        public double StartEquity { get; set; }
        public int TotalDays { get; set; }
        
        

        public DrawDown() { }

    }
}
