/*
 * Holds how a WebSocket connection wait ends. The first constructor sets a timeout, 5000 ms by
 * default, with IsTimout true when positive; the second sets ExitFunction and leaves Timeout at 0,
 * so IsTimout is false.
 */
namespace GalteVan.Core.DataProviders.CQG.Websockets;

public class WebSocketConnectionFunc
{
    public int Timeout { get; }

    public bool IsTimout => Timeout > 0;

    public Func<bool> ExitFunction;

    public WebSocketConnectionFunc(int timeout = 5000)
    {
        Timeout = timeout;
    }

    public WebSocketConnectionFunc(Func<bool> exitFunction)
    {
        ExitFunction = exitFunction;
    }
}
