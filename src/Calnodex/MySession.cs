/*
 * Holds per-request state: the site root and request passed to Load, plus a WebEvent taken from
 * Session.SessionPool when the request's "session" cookie matches a pooled key.
 */
namespace Calnodex
{
    public class MySession : Obj
    {
        #region Members
        private Webmo _Request;
        private WebBase _WebData;
        public WebEvent Event;
        public bool Authen = false;
        #endregion

        public Webmo Request { get { return _Request; } }
        public WebBase Root { get { return _WebData; } }

        public void Load(WebBase root, Webmo request)
        {
            _WebData = root;
            _Request = request;
            string c = request.Cookie["session"];
            // Without the cookie or a matching key, Event keeps its previous value.
            if (c != null && Session.SessionPool.ContainsKey(c))
            {
                Event = Session.SessionPool[c];
            }
        }
        public string Script = "";
    }
}
