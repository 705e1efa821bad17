// Stand-in for the application server that KNmRlden talks to. It speaks the net.tcp message
// framing over a TcpListener on 127.0.0.1 and leaves the SOAP messages to the WCF client
// packages: one session per connection, operations dispatched by their action to Service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using KNmRldenBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace KNmRldenServer
{
    /// <summary>
    /// Serves the client's operations over net.tcp on the loopback address, with one background
    /// thread accepting connections and starting a thread for each. Each connection reads the
    /// preamble records up to their end and acknowledges it. It then loops over sized envelopes:
    /// each is decoded with the binary session encoder, matched by action to an IKNmRldenWCF
    /// method, bound to that method's inputs and invoked on the connection's own Service, and the
    /// reply is written with its size as a 7-bit variable-length number. Login state lives in that
    /// per-connection Service, while the in-memory SQLite connection is shared by every connection
    /// and locked in Query. An exception from the login check or the operation becomes a SOAP fault
    /// with its message as reason, DelayNextReply holds only the next reply, and a read left idle
    /// for idleSeconds ends the connection.
    /// </summary>
    public class Server : IDisposable
    {
        static readonly string Namespace = typeof(IKNmRldenWCF).GetCustomAttribute<ServiceContractAttribute>().Namespace;
        readonly TcpListener listener;
        readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");
        readonly int idleSeconds;
        readonly TextWriter log;
        internal readonly string User, Password;

        /// <summary>Listens on 127.0.0.1:port (0 takes any free port, see Port) until Dispose.</summary>
        public Server(int port, string user, string password, int idleSeconds, TextWriter log)
        {
            User = user;
            Password = password;
            this.idleSeconds = idleSeconds;
            this.log = TextWriter.Synchronized(log);
            db.Open();
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            this.log.WriteLine("Listening on net.tcp://127.0.0.1:" + Port);
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>Milliseconds to hold the next reply, after its operation has run.</summary>
        public int DelayNextReply;

        public void Dispose() => listener.Stop();

        void Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // The listener was stopped.
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                stream.ReadTimeout = idleSeconds * 1000;
                var encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
                var buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
                var service = new Service(this);
                try
                {
                    // Preamble: version, mode, via, encoding, then its end, which is acknowledged.
                    for (int record; (record = stream.ReadByte()) != 0x0C;)
                    {
                        int skip = record switch { 0x00 => 2, 0x01 or 0x03 => 1, 0x02 => ReadSize(stream), _ => -1 };
                        if (skip < 0)
                        {
                            return;
                        }
                        stream.ReadExactly(new byte[skip]);
                    }
                    stream.WriteByte(0x0B);
                    int next;
                    while ((next = stream.ReadByte()) == 0x06)
                    {
                        var bytes = new byte[ReadSize(stream)];
                        stream.ReadExactly(bytes);
                        var reply = encoder.WriteMessage(Dispatch(service, encoder.ReadMessage(new ArraySegment<byte>(bytes), buffers)), int.MaxValue, buffers);
                        Thread.Sleep(Interlocked.Exchange(ref DelayNextReply, 0));
                        stream.WriteByte(0x06);
                        int size = reply.Count;
                        for (; size >= 0x80; size >>= 7)
                        {
                            stream.WriteByte((byte)(size | 0x80));
                        }
                        stream.WriteByte((byte)size);
                        stream.Write(reply);
                        buffers.ReturnBuffer(reply.Array);
                    }
                    // 0x07 ends the session and is answered; the end of the stream or any other
                    // record drops the connection.
                    if (next == 0x07)
                    {
                        stream.WriteByte(0x07);
                    }
                }
                catch (IOException)
                {
                    // The session stayed idle for idleSeconds, or the client went away.
                }
            }
        }

        static int ReadSize(Stream stream)
        {
            int size = 0;
            for (int shift = 0; ; shift += 7)
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    throw new EndOfStreamException();
                }
                size |= (b & 0x7F) << shift;
                if (b < 0x80)
                {
                    return size;
                }
            }
        }

        Message Dispatch(Service service, Message request)
        {
            var method = typeof(IKNmRldenWCF).GetMethods().First(m => m.GetCustomAttribute<OperationContractAttribute>().Action == request.Headers.Action);
            var parameters = method.GetParameters();
            var inputs = parameters.Where(p => !p.IsOut).ToArray();
            var args = new object[parameters.Length];
            var body = request.GetReaderAtBodyContents();
            body.ReadStartElement(method.Name, Namespace);
            foreach (var p in inputs)
            {
                args[p.Position] = Serializer(p.ParameterType, p.Name).ReadObject(body);
            }
            log.WriteLine(method.Name + "(" + string.Join(", ", inputs.Select(p => Show(args[p.Position]))) + ")");
            Message reply;
            try
            {
                if (method.Name != nameof(IKNmRldenWCF.ProgramLogin) && !service.LoggedIn)
                {
                    throw new InvalidOperationException("Sesión no iniciada");
                }
                var result = method.Invoke(service, args);
                reply = Message.CreateMessage(request.Version, method.GetCustomAttribute<OperationContractAttribute>().ReplyAction, new Body(writer =>
                {
                    writer.WriteStartElement(method.Name + "Response", Namespace);
                    if (method.ReturnType != typeof(void))
                    {
                        Serializer(method.ReturnType, method.Name + "Result").WriteObject(writer, result);
                    }
                    foreach (var p in parameters.Where(p => p.ParameterType.IsByRef))
                    {
                        Serializer(p.ParameterType, p.Name).WriteObject(writer, args[p.Position]);
                    }
                    writer.WriteEndElement();
                }));
            }
            catch (Exception e)
            {
                var cause = (e as TargetInvocationException)?.InnerException ?? e;
                reply = Message.CreateMessage(request.Version, FaultCode.CreateSenderFaultCode(null), cause.Message, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        static DataContractSerializer Serializer(Type type, string name) =>
            new DataContractSerializer(type.IsByRef ? type.GetElementType() : type, name, Namespace, new[] { typeof(object[]) });

        static string Show(object value) => value is object[] array ? "{" + string.Join(", ", array.Select(Show)) + "}" : value?.ToString() ?? "null";

        /// <summary>
        /// Runs sql on the shared database with values bound as @p1, @p2, ... and returns the rows
        /// (at most max when max >= 0), each an object[] of its column values.
        /// </summary>
        internal object[] Query(string sql, object[] values, int max = -1)
        {
            lock (db)
            {
                using var command = db.CreateCommand();
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + (i + 1), values[i] ?? DBNull.Value);
                }
                using var reader = command.ExecuteReader();
                var rows = new List<object>();
                while ((max < 0 || rows.Count < max) && reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(Array.ConvertAll(row, v => v is DBNull ? null : v));
                }
                return rows.ToArray();
            }
        }

        class Body : BodyWriter
        {
            readonly Action<XmlDictionaryWriter> write;

            public Body(Action<XmlDictionaryWriter> write) : base(true) => this.write = write;

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer) => write(writer);
        }
    }
}
