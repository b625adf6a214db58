// Stand-in for Fleck's IWebSocketConnection: the members the web application uses.
using System;
using System.Threading.Tasks;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }

        Action OnClose { get; set; }

        Action<string> OnMessage { get; set; }

        /// <summary>
        /// Sends one text frame.
        /// </summary>
        Task Send(string message);

        /// <summary>
        /// True while the connection is open.
        /// </summary>
        bool IsAvailable { get; }
    }
}
