using System;
using System.Collections.Generic;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Enums;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Enums;
using Brush = System.Windows.Media.Brush;

namespace GalteVan.Core.DataCalc
{
    /// <summary>
    /// The script-facing helpers a script reaches through Ctx.
    /// </summary>
    public sealed class ScriptContext
    {
        internal ScriptContext(ScriptBase script)
        {
            Orders = new ScriptOrdersContext(script);
            Account = new ScriptAccountContext(script);
            Position = new ScriptPositionContext(script);
            Log = new ScriptLogContext(script);
            Runtime = new ScriptRuntimeContext(script);
            Drawing = new ScriptDrawingContext(script);
            MarketData = new ScriptMarketDataContext(script);
            Chart = new ScriptChartContext(script);
        }

        public ScriptOrdersContext Orders { get; }

        public ScriptAccountContext Account { get; }

        public ScriptPositionContext Position { get; }

        public ScriptLogContext Log { get; }

        public ScriptRuntimeContext Runtime { get; }

        public ScriptDrawingContext Drawing { get; }

        public ScriptMarketDataContext MarketData { get; }

        public ScriptChartContext Chart { get; }
    }

    public sealed class ScriptDrawingContext
    {
        private readonly ScriptBase _script;

        internal ScriptDrawingContext(ScriptBase script)
        {
            _script = script;
        }

        /// <summary>
        /// Puts a HUD text under its tag (replacing the one drawn before with that tag) and asks the
        /// chart to redraw its overlay.
        /// </summary>
        public void HudText(string tag, string text, ChartHudAnchor anchor, double offsetX, double offsetY,
            Brush textBrush, Brush backgroundBrush, Brush borderBrush, string fontFamily, double fontSize,
            double borderThickness, double padding, double? width, double minWidth)
        {
            _script.DrawObjects[tag ?? string.Empty] = new HudTextDrawing
            {
                Tag = tag,
                Text = text,
                Anchor = anchor,
                OffsetX = offsetX,
                OffsetY = offsetY,
                Brush = textBrush,
                BackgroundBrush = backgroundBrush,
                BorderBrush = borderBrush,
                FontFamily = fontFamily,
                FontSize = fontSize,
                BorderThickness = borderThickness,
                Padding = padding,
                Width = width,
                MinWidth = minWidth
            };
            _script.DataCalcContextInternal?.RequestChartRefresh(_script, true);
        }

        /// <summary>
        /// Removes the script's drawing with this tag; an unknown tag does nothing.
        /// </summary>
        public void Remove(string tag)
        {
            if (tag != null && _script.DrawObjects.Remove(tag))
                _script.InvalidateChartVisual();
        }
    }

    public sealed class ScriptMarketDataContext
    {
        private readonly ScriptBase _script;

        internal ScriptMarketDataContext(ScriptBase script)
        {
            _script = script;
        }

        public double TickSize => _script.TickSize;

        /// <summary>
        /// The bars of series seriesIndex (0 the main series); null when there is no such series.
        /// </summary>
        public IReadOnlyList<ICandle> GetCandles(int seriesIndex) =>
            ScriptSeriesIndexV2.GetCandles(_script.DataCalcContextInternal, seriesIndex);

        /// <summary>
        /// Length of one bar of the main series for time bars of seconds, minutes, hours or days;
        /// null for other bar types and periods.
        /// </summary>
        public TimeSpan? GetCurrentBarDuration() =>
            DataCalcContext.GetBarDuration(_script.DataCalcContextInternal?.DataSeriesParams);
    }

    public sealed class ScriptChartContext
    {
        private readonly ScriptBase _script;

        internal ScriptChartContext(ScriptBase script)
        {
            _script = script;
        }

        public void InvalidateVisual() => _script.DataCalcContextInternal?.RequestChartRefresh(_script, false);

        public void InvalidateOverlay() => _script.DataCalcContextInternal?.RequestChartRefresh(_script, true);
    }
}
