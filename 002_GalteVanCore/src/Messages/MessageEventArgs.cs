using System;

namespace GalteVan.Core.Messages;

/// <summary>
/// A progress message with an optional detail line, raised by long-running loaders.
/// </summary>
public class MessageEventArgs : EventArgs
{
    public MessageEventArgs(string message, string subMessage)
    {
        Message = message;
        SubMessage = subMessage;
    }

    public string Message { get; }

    public string SubMessage { get; }
}
