/*
 * Playback connection options that show the name read-only in the Main group and hide the data
 * provider from property grids.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using GalteVan.Core.DataProviders.Common;

namespace GalteVan.Core.DataProviders.Playback;

public sealed class PlaybackConnectionOptions : ConnectionOptionsBase
{
	[Display(Name = nameof(Name), GroupName = "Main", Order = 1)]
	[ReadOnly(true)]
	public override string Name { get; set; }

	[Browsable(false)]
	public override string DataProvider { get; set; }
}
