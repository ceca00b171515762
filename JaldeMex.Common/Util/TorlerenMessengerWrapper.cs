using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Xml.Serialization;

namespace JaldeMex.Common.Util
{
    /// <summary>Asks the configuration tool to find/replace (Mode as the legacy editor names it).</summary>
    public class TorlerenRequestMessageFindReplaceArgs
    {
        public int Mode { get; set; }
    }

    /// <summary>Asks the configuration tool to show a record (1-based) and field of a table of a project.</summary>
    public class TorlerenRequestMessageGotoArgs
    {
        public string Project { get; set; }

        public string Table { get; set; }

        public int Record { get; set; }

        public string Field { get; set; }
    }

    /// <summary>Asks whether the configuration tool may close; the handler answers in CanClose.</summary>
    public class TorlerenRequestMessageCanCloseArgs
    {
        public bool CanClose { get; set; }
    }

    /// <summary>Asks the configuration tool to select and activate a project.</summary>
    public class TorlerenRequestMessageSelectProjectArgs
    {
        public string Project { get; set; }
    }

    /// <summary>
    /// The channel on which the legacy Torleren tools send requests to the configuration tool: a named pipe; each
    /// request is one connection carrying the argument type's name on the first line and the arguments as XML; the
    /// handler runs and the (possibly changed) arguments go back the same way.
    /// </summary>
    public sealed class TorlerenMessengerWrapper : IDisposable
    {
        private readonly string pipeName;
        private readonly Dictionary<string, Action<object>> handlers = new Dictionary<string, Action<object>>();
        private readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private Thread listener;

        public TorlerenMessengerWrapper(string pipeName)
        {
            this.pipeName = pipeName;
        }

        public void RegisterRequestMessageHandler<TArgs>(Action<TArgs> handler)
            where TArgs : class
        {
            lock (this.handlers)
            {
                this.handlers[typeof(TArgs).Name] = o => handler((TArgs)o);
                this.types[typeof(TArgs).Name] = typeof(TArgs);
                if (this.listener == null)
                {
                    this.listener = new Thread(this.Listen) { IsBackground = true, Name = this.pipeName };
                    this.listener.Start();
                }
            }
        }

        /// <summary>Sends a request to the wrapper listening on <paramref name="pipeName"/> and returns its answer.</summary>
        public static TArgs SendRequest<TArgs>(string pipeName, TArgs args, int timeoutMilliseconds)
        {
            using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                client.Connect(timeoutMilliseconds);
                var writer = new StreamWriter(client) { AutoFlush = true };
                writer.WriteLine(typeof(TArgs).Name);
                writer.WriteLine(ToXml(args, typeof(TArgs)));
                writer.WriteLine();
                var reader = new StreamReader(client);
                return (TArgs)FromXml(ReadBlock(reader), typeof(TArgs));
            }
        }

        public void Dispose()
        {
            this.stop.Cancel();
        }

        private void Listen()
        {
            while (!this.stop.IsCancellationRequested)
            {
                try
                {
                    using (var server = new NamedPipeServerStream(this.pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        server.WaitForConnectionAsync(this.stop.Token).Wait();
                        var reader = new StreamReader(server);
                        var typeName = reader.ReadLine();
                        var xml = ReadBlock(reader);
                        Action<object> handler;
                        Type type;
                        lock (this.handlers)
                        {
                            this.handlers.TryGetValue(typeName ?? string.Empty, out handler);
                            this.types.TryGetValue(typeName ?? string.Empty, out type);
                        }

                        if (handler == null)
                        {
                            continue;
                        }

                        var args = FromXml(xml, type);
                        handler(args);
                        var writer = new StreamWriter(server) { AutoFlush = true };
                        writer.WriteLine(ToXml(args, type));
                        writer.WriteLine();
                    }
                }
                catch (AggregateException) when (this.stop.IsCancellationRequested)
                {
                    return;
                }
                catch (IOException)
                {
                    // The sender went away; wait for the next request.
                }
            }
        }

        private static string ReadBlock(StreamReader reader)
        {
            var lines = new List<string>();
            string line;
            while (!string.IsNullOrEmpty(line = reader.ReadLine()))
            {
                lines.Add(line);
            }

            return string.Join(Environment.NewLine, lines);
        }

        private static string ToXml(object value, Type type)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(type).Serialize(writer, value);
                return writer.ToString().Replace("\r", string.Empty).Replace("\n", string.Empty);
            }
        }

        private static object FromXml(string xml, Type type)
        {
            using (var reader = new StringReader(xml))
            {
                return new XmlSerializer(type).Deserialize(reader);
            }
        }
    }
}
