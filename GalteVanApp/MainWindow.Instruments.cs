using System.Windows.Controls;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.UI;
using GalteVan.Core.DataProviders.CQG;
using GalteVan.Core.DataProviders.CQG.UI;
using GalteVan.Core.DataProviders.DxFeed;
using GalteVan.Core.DataProviders.DxFeed.UI;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.InteractiveBrokers;
using GalteVan.Core.DataProviders.InteractiveBrokers.UI;
using GalteVan.Core.DataProviders.Rithmic;
using GalteVan.Core.DataProviders.Rithmic.UI;

namespace GalteVan
{
    public partial class MainWindow
    {
        /// <summary>
        /// The connection's own instrument view where its provider has one, else the generic one,
        /// on the manager that Instruments... made (so the instruments it adds are stored).
        /// </summary>
        private static UserControl InstrumentsViewOf(ConnectionBase connection, IInstrumentManager manager)
        {
            UserControl view = connection switch
            {
                CQG => new CQGInstrumentsView(),
                DxFeed => new DxFeedInstrumentsView(),
                InteractiveBrokers => new IBInstrumentsView(),
                Rithmic => new RithmicInstrumentsView(),
                _ => new GenericProviderInstrumentsView()
            };
            view.DataContext = manager;
            return view;
        }
    }
}
