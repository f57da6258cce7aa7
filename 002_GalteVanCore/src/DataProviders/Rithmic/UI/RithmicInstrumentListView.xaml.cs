/*
 * Code-behind for a WPF user control that only loads the control's XAML-defined layout in its
 * constructor.
 */
using System.Windows;
using System.Windows.Controls;
using GalteVan.Core.DataProviders.Rithmic.Models;
using GalteVan.Core.UI;

namespace GalteVan.Core.DataProviders.Rithmic.UI
{
	/// <summary>
	/// Interaction logic for RithmicInstrumentListView.xaml
	/// </summary>

	public partial class RithmicInstrumentListView : UserControl
	{
		public RithmicInstrumentListView()
		{
			this.InitializeComponent();
		}
	}
}
