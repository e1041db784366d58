/*
 * Runs SVCCPipeConnector over a real pipe, with a fresh GUID name in each test so that tests never
 * meet each other's pipes. Each exchange is a client on a worker thread that sends one UTF-16
 * command and reads one answer in 16-byte pieces, with a 10-second limit. The interpreter answers
 * by sending through the connector itself. The tests check that the server keeps serving clients
 * one after another, including after clients that drop at once and after an answer longer than one
 * write. They also check that a stopped connector leaves nothing for a client to connect to.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Mono.Unix;
using Siemens.VirtualCommisioning.SVCCOA;
using Siemens.VirtualCommisioning.SVCCOACommLibManaged;
using Xunit;

namespace SVCCOACommLibManaged.Tests
{
    public class PipeConnectorTests
    {
        //! answers each command through the connector, as a caller's interpreter does
        private class AnsweringInterpreter : ICommandInterpreter
        {
            /// <summary>
            /// This is set after the connector is built, because the connector needs the parser
            /// that already holds this interpreter.
            /// </summary>
            public SVCCPipeConnector Connector;

            public bool InterpretCommand(command cmd)
            {
                // The result of Send becomes the command's result.
                return Connector.Send("<command name=\"" + cmd.name + "Done\" />");
            }
        }

        private static SVCCPipeConnector NewConnector(string pipeName)
        {
            var interpreter = new AnsweringInterpreter();
            // a small stream buffer: the server reads each command in several parts
            interpreter.Connector = new SVCCPipeConnector(new CommandParser(interpreter, new RecordingResponder()), pipeName, 4096, 8);
            return interpreter.Connector;
        }

        private static string Exchange(string pipeName, string request)
        {
            // Running on a worker thread lets a pipe that hangs fail the test through the timeout
            // instead of blocking it.
            var exchange = Task.Run(() =>
            {
                using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                {
                    client.Connect(5000);
                    client.ReadMode = PipeTransmissionMode.Message;
                    var bytes = Encoding.Unicode.GetBytes(request);
                    client.Write(bytes, 0, bytes.Length);

                    var answer = new MemoryStream();
                    // A 16-byte buffer makes every answer take several reads; the 27-character
                    // MoveDone answer is 54 bytes, read as 16, 16, 16 and 6.
                    var buffer = new byte[16];
                    do
                    {
                        answer.Write(buffer, 0, client.Read(buffer, 0, buffer.Length));
                    }
                    while (!client.IsMessageComplete);
                    return Encoding.Unicode.GetString(answer.ToArray());
                }
            });
            // exchange.Result rethrows any exception from the client, wrapped in
            // AggregateException.
            Assert.True(exchange.Wait(10000), "no answer in time");
            return exchange.Result;
        }

        //! clients that connect and go away at once, some before the server has taken them on (the stand-in's socket)
        private static void ConnectAndDrop(string pipeName)
        {
            // Ten connections, 20 ms apart, span about 200 ms.
            for (int i = 0; i < 10; i++)
            {
                using (var socket = PipeStream.NewSocket())
                {
                    try
                    {
                        // A failed connect is ignored, and the socket is closed again at once
                        // either way.
                        socket.Connect(new UnixEndPoint(PipeStream.SocketPath(pipeName)));
                    }
                    catch (SocketException)
                    {
                    }
                }
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void ClientsAreServedOneAfterAnother()
        {
            // The "N" format gives 32 hex digits without dashes.
            var pipeName = "svccoa_test_" + Guid.NewGuid().ToString("N");
            var connector = NewConnector(pipeName);

            Assert.True(connector.Listen());
            ConnectAndDrop(pipeName);
            // The server must still answer after the dropped clients.
            Assert.Equal("<command name=\"MoveDone\" />", Exchange(pipeName, CommandParserTests.ValidCommand));
            // braces are text, not trace format items
            Assert.Equal("<command name=\"{Move}Done\" />", Exchange(pipeName, "<command name=\"{Move}\" />"));
            // an answer longer than one pipe write is cut at a whole character
            var longName = new string('a', 40000);
            // The answer has 15 + 40000 + 8 = 40023 characters, and only its first 32767, which is
            // 65534 bytes, are expected to arrive.
            Assert.Equal(("<command name=\"" + longName + "Done\" />").Substring(0, 32767), Exchange(pipeName, "<command name=\"" + longName + "\" />"));
            // The connector still serves a new client after cutting an answer.
            Assert.Equal("<command name=\"MoveDone\" />", Exchange(pipeName, CommandParserTests.ValidCommand));
            Assert.True(connector.RequestStop());
        }

        [Fact]
        public void StopWhileWaitingForClient()
        {
            var pipeName = "svccoa_test_" + Guid.NewGuid().ToString("N");
            var connector = NewConnector(pipeName);

            Assert.True(connector.Listen());
            // With no client connected, Send gives false.
            Assert.False(connector.Send("<command name=\"Unasked\" />"));
            Assert.True(connector.RequestStop());

            using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                // With the connector stopped, no instance is listening, so Connect retries until
                // 200 ms have passed and then throws.
                Assert.Throws<TimeoutException>(() => client.Connect(200));
            }
        }
    }
}
