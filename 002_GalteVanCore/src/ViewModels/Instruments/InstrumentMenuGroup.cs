using System.Collections.Generic;

namespace GalteVan.Core.ViewModels.Instruments;

/// <summary>
/// One section of the instrument menu: its header and the instruments under it, in menu order.
/// </summary>
public sealed record InstrumentMenuGroup(string Header, IReadOnlyList<InstrumentViewModel> Instruments);
