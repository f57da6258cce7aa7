/*
 * Base for add-ons: Load stores the context, runs the OnLoad hook and only then sets IsLoaded, so
 * an OnLoad exception leaves it false with Context already set. Unload runs OnUnload only while
 * loaded, and Load does not check IsLoaded. AddonContext wraps a session and yields a null
 * dispatcher when the session is null.
 */
using GalteVan.Core.Controllers;

namespace GalteVan.Core.DataCalc.Addons;

public abstract class AddonBase
{
    public virtual string Name => GetType().Name;

    public virtual string Version => "1.0";

    public bool IsLoaded { get; private set; }

    public AddonContext Context { get; private set; }

    public void Load(AddonContext context)
    {
        Context = context;
        OnLoad();
        IsLoaded = true;
    }

    public void Unload()
    {
        if (!IsLoaded)
        {
            return;
        }

        OnUnload();
        IsLoaded = false;
    }

    protected virtual void OnLoad()
    {
    }

    protected virtual void OnUnload()
    {
    }

    protected void Print(object message)
    {
        LogController.Print(message?.ToString() ?? string.Empty, true);
    }
}

public sealed class AddonContext
{
    internal AddonContext(GalteVan.Core.Classes.Session session)
    {
        Session = session;
    }

    public GalteVan.Core.Classes.Session Session { get; }

    public System.Windows.Threading.Dispatcher Dispatcher => Session?.Dispatcher;
}
