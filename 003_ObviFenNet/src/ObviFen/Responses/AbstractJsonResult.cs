/*
 * Common result fields for the response classes that derive from it: a success flag, a message,
 * login state and a connection-failure flag.
 */
using ObviFen.Resources;

namespace ObviFen
{
    public abstract class AbstractJsonResult
    {
        public bool Ok { get; set; }
        public string Msg { get; set; }
        public bool IsLogged { get; set; }
        public bool ConnectionError { get; set; }

        /// <summary>
        /// Sets Msg to Texts.NotConnected and raises ConnectionError; Ok is left unchanged.
        /// </summary>
        public void SetConnectionError()
        {
            Msg = Texts.NotConnected;
            ConnectionError = true;
        }
    }
}
