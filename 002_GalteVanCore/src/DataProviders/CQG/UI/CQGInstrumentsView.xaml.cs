/*
 * Swaps a CQG connection set as DataContext for a new CQGInstrumentManager over it. That
 * assignment raises DataContextChanged again, and the manager fails the CQG type test, so the
 * handler does not loop.
 */
using System.Windows;
using System.Windows.Controls;

namespace GalteVan.Core.DataProviders.CQG.UI;

public partial class CQGInstrumentsView
{
    private CQGInstrumentManager _instrumentManager;
    public CQGInstrumentsView()
    {
        InitializeComponent();
        DataContextChanged += CQGInstrumentsView_DataContextChanged;
    }

    private void CQGInstrumentsView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is CQG cqg)
        {
            _instrumentManager = new CQGInstrumentManager(cqg);
            DataContext = _instrumentManager;
        }
    }
}
