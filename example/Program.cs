/*
 * Runs both ends of one pipe in a single process: an SVCCPipeConnector serves the pipe, and a
 * client on the same name sends it each file given as an argument and prints the answer. The
 * connector is given a CommandParser built over Interpreter and Responder. Interpreter echoes each
 * command's parameters through Responder, which serializes the answer to XML and sends it back
 * through that same connector. Main exits with 1 when Listen fails and with 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Xml.Serialization;
using Siemens.VirtualCommisioning.SVCCOA;
using Siemens.VirtualCommisioning.SVCCOACommLibManaged;

namespace SVCCOAExample
{
    //! plays the library's caller: serves the pipe, then sends each command file as its client and prints the answers
    public class Program
    {
        private const string PipeName = "SVCCOAExample";

        public static int Main(string[] args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener(true));

            var responder = new Responder();
            var connector = new SVCCPipeConnector(new CommandParser(new Interpreter(responder), responder), PipeName, 65536, 65536);
            // Responder uses Connector for every answer, so it must be set before the first
            // command can arrive, which here means before Listen.
            responder.Connector = connector;

            if (!connector.Listen())
            {
                return 1;
            }

            using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
            {
                client.Connect(5000);
                // Message mode lets the loop below stop at IsMessageComplete, which marks the end
                // of one answer.
                client.ReadMode = PipeTransmissionMode.Message;

                foreach (var file in args)
                {
                    // Each file is sent whole, as UTF-16 text, in one Write and therefore as one
                    // message.
                    var request = Encoding.Unicode.GetBytes(File.ReadAllText(file));
                    client.Write(request, 0, request.Length);

                    var answer = new MemoryStream();
                    var buffer = new byte[4096];
                    // Collects an answer of any length in reads of up to 4096 bytes; a 10000-byte
                    // answer takes reads of 4096, 4096 and 1808 bytes.
                    do
                    {
                        answer.Write(buffer, 0, client.Read(buffer, 0, buffer.Length));
                    }
                    while (!client.IsMessageComplete);
                    Console.WriteLine(Encoding.Unicode.GetString(answer.ToArray()));
                }
            }

            connector.RequestStop();
            return 0;
        }
    }

    //! answers each command with its parameters as return values
    public class Interpreter : ICommandInterpreter
    {
        private readonly IResponse _responder;

        public Interpreter(IResponse responder)
        {
            _responder = responder;
        }

        public bool InterpretCommand(command cmd)
        {
            return _responder.SendResponseWithReturnValues(cmd, cmd.parameters, true);
        }
    }

    //! writes each answer as command XML and sends it to the client
    public class Responder : IResponse
    {
        public SVCCPipeConnector Connector;

        public bool SendResponse(command cmd, bool successful)
        {
            return SendResponseWithReturnValues(cmd, cmd.parameters, successful);
        }

        public bool SendResponse(command cmd, string detailParamValue, bool successful)
        {
            // This is a copy, so adding the detail parameter leaves the received command's
            // parameter list unchanged.
            var values = new List<parameter>(cmd.parameters);
            values.Add(new parameter { name = "detail", value = detailParamValue });
            return SendResponseWithReturnValues(cmd, values, successful);
        }

        public bool SendResponseWithReturnValues(command cmd, List<parameter> lParams, bool successful)
        {
            var answer = new command { name = cmd.name };
            answer.parameters.AddRange(lParams);
            // The answer carries the given parameters first and the successful flag last, written
            // as true or false.
            answer.parameters.Add(new parameter { name = "successful", value = successful ? "true" : "false" });

            var writer = new StringWriter();
            // Serializing into a StringWriter puts an XML declaration naming utf-16 ahead of the
            // command element.
            new XmlSerializer(typeof(command)).Serialize(writer, answer);
            return Connector.Send(writer.ToString());
        }
    }
}
