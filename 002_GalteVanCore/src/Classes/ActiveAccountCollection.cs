using System.Collections.ObjectModel;
using System.Linq;
using GalteVan.Core.Market;

namespace GalteVan.Core.Classes;

/// <summary>
/// The active accounts of the session, in session order. Refresh brings it up to date after
/// accounts were added or activated.
/// </summary>
public class ActiveAccountCollection : ObservableCollection<Account>
{
    private readonly ObservableCollection<Account> _source;

    public ActiveAccountCollection(ObservableCollection<Account> source)
    {
        _source = source;
    }

    public void Refresh()
    {
        var active = _source.Where(account => account.IsActive).ToList();
        Clear();
        foreach (var account in active)
            Add(account);
    }
}
