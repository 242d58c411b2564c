/*
 * Routes string, object and exception messages to delegates the caller assigns; each Message
 * overload invokes only its matching delegate and does nothing while that delegate is unset.
 */
using System;

namespace CsBrynhildrLib.Commons
{
    public class Messenger
    {
        public Action<string> OutputStringMessage;
        public Action<object> OutputObjectMessage;
        public Action<Exception> OutputExceptionMessage;

		public void Message(string s) {
            if (OutputStringMessage != null)
                OutputStringMessage(s);
		}
		public void Message(object o) {
			if (OutputObjectMessage != null)
				OutputObjectMessage(o);
		}
		public void Message(Exception e) {
			if (OutputExceptionMessage != null)
				OutputExceptionMessage(e);
		}
	}
}
