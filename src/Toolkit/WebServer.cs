/*
 * Wraps HttpListener so each incoming request first raises a raw event and is then matched against
 * command handlers bound to enum types. A dispatcher thread, started by Start, issues
 * BeginGetContext while the listener runs, and ProcessRequest completes each accept on the
 * callback thread. A path of the form prefix/EnumName/Value picks the handler by case-insensitive
 * enum name and parses the value into that enum before raising OnCommand. The reply is an empty
 * 200, or 500 when any step throws, including a handler that reports Result.Error.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Threading;

namespace WeltaNor.Toolkit
{
    public class WebServer
    {
        public delegate void RawHttpRequest(Object sender, RawHttpRequestEventArgs e);

        public sealed class RawHttpRequestEventArgs : EventArgs
        {
            public readonly DateTime Date;
            public readonly WebServer Server;
            public readonly HttpListenerContext Context;

            internal RawHttpRequestEventArgs(WebServer server, HttpListenerContext context)
            {
                // Set when the arguments are built, just before the raw event fires.
                this.Date = DateTime.Now;
                this.Server = server;
                this.Context = context;
            }
        }

        public sealed class CommandHandler
        {
            public readonly Type Enumtype;

            public String Name { get { return Enumtype.Name; } }
            internal String Segment { get { return this.Name + "/"; } }

            public delegate void Command(Object sender, CommandEventArgs e);
            /// <summary>
            /// Only Error changes the outcome in ProcessRequest; Success and Content both end in
            /// 200.
            /// </summary>
            public enum Result { Success, Error, Content }
            public class CommandEventArgs : EventArgs
            {
                public readonly WebServer Server;
                public readonly HttpListenerContext Context;
                public readonly Object Enumvalue;
                /// <summary>
                /// Stays Success, its default, unless a handler sets it.
                /// </summary>
                public Result Result;

                internal CommandEventArgs(WebServer server, HttpListenerContext context, Object enumvalue)
                    : base()
                {
                    this.Server = server;
                    this.Context = context;
                    this.Enumvalue = enumvalue;
                }
            }

            public event Command OnCommand;

            internal CommandHandler(Type enumtype)
            {
                this.Enumtype = enumtype;
            }

            internal void ProcessCommand(CommandEventArgs args) 
            {
                if (this.OnCommand != null)
                {
                    this.OnCommand(this, args);
                }
            }
        }

        public event RawHttpRequest OnRawHttpRequest;

        /// <summary>
        /// Handlers are keyed by the lowercased enum name, so two enums whose names differ only by
        /// case cannot both be bound; null, non-enum or duplicate types throw PPException.
        /// </summary>
        public CommandHandler BindCommandEnum(Type enumtype)
        {
            if (enumtype == null)
            {
                throw new PPException("An enumerator type must be supplied");
            }
            String name = enumtype.Name;
            if (!enumtype.IsEnum)
            {
                throw new PPException("Type '{0}' is not an enumerator type", name);
            }
            if (_commandhandlers.ContainsKey(name.ToLower()))
            {
                throw new PPException("Command handler '{0}' already exists", name);
            }
            CommandHandler ch = new CommandHandler(enumtype);
            lock (_commandhandlers)
            {
                _commandhandlers.Add(name.ToLower(), ch);
            }
            return ch;
        }
        private void ParseCommand(HttpListenerContext context)
        {
            String[] pathway = context.Request.Url.Segments;
            if (pathway.Length < 4)
            {
                return;
            }

            CommandHandler ch = null;
            lock (_commandhandlers)
            {
                String segment1 = pathway[2];
                // Drops the trailing slash and lowercases, turning "Mode/" into the key "mode".
                segment1 = segment1.Substring(0, segment1.Length - 1).ToLower();
                _commandhandlers.TryGetValue(segment1, out ch);
            }
            if (ch != null)
            {
                // Parses case-insensitively; a name not in the enum, or one with a trailing slash,
                // makes Enum.Parse throw, which ProcessRequest turns into a 500.
                Object arg = Enum.Parse(ch.Enumtype, pathway[3], true);
                if (arg != null)
                {
                    CommandHandler.CommandEventArgs cea = new CommandHandler.CommandEventArgs(this, context, arg);
                    ch.ProcessCommand(cea);
                    if (cea.Result == CommandHandler.Result.Error)
                    {
                        throw new PPException("Error processing command");
                    }
                    return;
                }
            }
        }
        private HttpListener _listener = null;
        private Thread _dispatcher = null;
        private bool _async = false;

        private Dictionary<String, CommandHandler> _commandhandlers;

        /// <summary>
        /// Listens on all host names at port 8080 under /tinyweb/.
        /// </summary>
        public WebServer() : this(false, 8080, "tinyweb") { }
        public WebServer(bool async, int port, String name) : this(async, String.Format("http://*:{0}/{1}/", port, name)) { }
        public WebServer(bool async, String prefix) : this(async, new String[] { prefix }) { }
        public WebServer(bool async, String[] prefixes)
        {
            _async = async;
            _listener = new HttpListener();
            _listener.IgnoreWriteExceptions = true;
            foreach (String s in prefixes)
            {
                _listener.Prefixes.Add(s);
            }
            // Only created here; Start runs it after the listener is up, since _dispatch exits as
            // soon as IsListening is false.
            _dispatcher = new Thread(_dispatch);
            _commandhandlers = new Dictionary<string, CommandHandler>();
        }
        public bool Start()
        {
            if (_listener.IsListening)
            {
                // A repeat call while listening succeeds without starting anything.
                return true;
            }
            try
            {
                _listener.Start();
                _listener.IgnoreWriteExceptions = true;
                _dispatcher.Start();
                return true;
            }
            catch (HttpListenerException)
            {
                // A listener that cannot start, for example when the port is taken, yields false.
                return false;
            }
        }
        private void _dispatch(Object state)
        {
            while (_listener.IsListening)
            {
                try
                {
                    // ProcessRequest runs as the callback once a client connects.
                    IAsyncResult ar = _listener.BeginGetContext(new AsyncCallback(this.ProcessRequest), null);
                    // In synchronous mode the loop waits for this accept to complete before
                    // queuing the next; otherwise it queues another on every pass.
                    if (!_async)
                    {
                        ar.AsyncWaitHandle.WaitOne();
                    }
                }
                catch { }
            }
        }
        public void Stop()
        {
            // Stopping the listener ends the dispatch loop's condition; Abort ends a thread still
            // blocked in WaitOne.
            _listener.Stop();
            _listener.Close();
            _dispatcher.Abort();
        }
        private void ProcessRequest(IAsyncResult iar)
        {
            HttpListenerContext context = null;
            try
            {
                // If this throws, context stays null and no reply is sent.
                context = _listener.EndGetContext(iar);

                if (this.OnRawHttpRequest != null)
                {
                    this.OnRawHttpRequest(this, new RawHttpRequestEventArgs(this, context));
                }
                // Runs after the raw event, so raw handlers see every request even when command
                // parsing throws.
                ParseCommand(context);

                // Drains the request body before replying; its text is not used.
                String body = new StreamReader(context.Request.InputStream).ReadToEnd();

                context.Response.StatusCode = 200;
                // Each reply closes the connection and has no body.
                context.Response.KeepAlive = false;
                context.Response.ProtocolVersion = new Version("1.1");
                context.Response.Close();
            }
            catch (Exception)
            {
                if (context != null)
                {
                    context.Response.StatusCode = 500;
                    context.Response.ProtocolVersion = new Version("1.1");
                    context.Response.Close();
                }
            }
        }
    }
}
