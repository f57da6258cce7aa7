using System.Windows;
using GalteVan.Core.Helpers;
using GalteVan.Core.ResearchLab;

namespace GalteVan
{
    /// <summary>
    /// Research > Run research tool...: any tool of the Research Lab bridge, by name, with its
    /// arguments as name=value pairs; the result goes to the log. The window keeps one bridge for
    /// all its Research items, so what a tool sets (python_repair's interpreter) serves the next.
    /// </summary>
    public partial class MainWindow
    {
        private readonly ResearchLabCommandBridge _researchLab = new ResearchLabCommandBridge();

        private async void RunResearchTool_Click(object sender, RoutedEventArgs e)
        {
            var tool = await DialogHelper.ShowInput(
                "Tool name, e.g. research.list_datasets, research.list_reports, research.build_dataset_from_bars, "
                + "research.scan_patterns, research.get_report, research.export_dataset, research.prescan_strategy",
                "Run research tool");
            if (string.IsNullOrWhiteSpace(tool))
                return;

            var arguments = await DialogHelper.ShowInput(
                "Arguments as name=value pairs separated by spaces (a value with spaces in double quotes), "
                + "e.g. datasetId=... minSampleSize=20 patterns=compression_breakout,trend_pullback",
                tool);
            if (arguments == null)
                return;

            _researchLab.ExecuteToLog(tool, arguments);
        }
    }
}
