/*
 * WPF user control that loads its XAML layout and watches its DataContext, keeping a reference
 * whenever the DataContext becomes an instrument manager.
 */
using System.Windows;
using System.Windows.Controls;
using GalteVan.Core.DataProviders.Playback;
using GalteVan.Core.DataProviders.Rithmic.Models;

namespace GalteVan.Core.DataProviders.Rithmic.UI
{
	/// <summary>
	/// Interaction logic for RithmicInstrumentsView.xaml
	/// </summary>
	public partial class RithmicInstrumentsView : UserControl
	{
        RithmicInstrumentManager _instrumentManager;
		public RithmicInstrumentsView()
		{
			this.InitializeComponent();
			DataContextChanged += RithmicInstrumentsView_DataContextChanged;
		}

		private void RithmicInstrumentsView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Any other new DataContext, including null, leaves the previously stored manager in
			// place.
			if (e.NewValue is RithmicInstrumentManager mgr)
			{
				_instrumentManager = mgr;
			}
		}
	}
}
