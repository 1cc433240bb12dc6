/*
 * Connects custom-action code to the installer session. Attaching adds a listener to
 * Trace.Listeners that sends each trace line to session.Log, prefixed with the action name;
 * disposing it removes the listener again. A property holding XML can also be turned into an
 * object.
 */
namespace Brarovo.Deployment.CustomActions.Common {
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Xml.Serialization;

    using Microsoft.Deployment.WindowsInstaller;

    public static class SessionExtensions {
        /// <summary>
        /// Sends the Trace output to the installer log of the session until the result is disposed.
        /// </summary>
        public static IDisposable AttachCustomActionTracing(this Session session, string actionName) {
            var listener = new SessionTraceListener(session, actionName);
            Trace.Listeners.Add(listener);
            return listener;
        }

        /// <summary>
        /// Reads the property's XML into a <typeparamref name="T"/> with XmlSerializer.
        /// </summary>
        public static T GetObjectFromProperty<T>(this Session session, string propertyName) {
            // Empty or malformed XML makes Deserialize throw InvalidOperationException, which the
            // caller receives.
            using (var reader = new StringReader(session[propertyName])) {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        sealed class SessionTraceListener : TraceListener {
            readonly Session session;

            public SessionTraceListener(Session session, string actionName) : base(actionName) {
                this.session = session;
            }

            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message) {
                WriteLine(message);
            }

            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args) {
                // Null args skips string.Format, so braces in a plain message pass through
                // unchanged.
                WriteLine(args == null ? format : string.Format(format, args));
            }

            /// <summary>
            /// Write is routed to WriteLine, so each Write call becomes its own log line.
            /// </summary>
            public override void Write(string message) {
                WriteLine(message);
            }

            public override void WriteLine(string message) {
                // session.Log formats its message, so square brackets in traced text are read as
                // property references unless the text went through EscapeBrackets.
                session.Log(Name + ": " + message);
            }

            protected override void Dispose(bool disposing) {
                // Removing the listener here is what ends the tracing; without it, trace output
                // would keep going to a session whose action has finished.
                Trace.Listeners.Remove(this);
                base.Dispose(disposing);
            }
        }
    }
}
