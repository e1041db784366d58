/*
 * Turns a raw XML command string into a dispatched command. Execute rejects an empty string.
 * ParseAndExecuteCommand then validates the text against a schema embedded as an assembly
 * resource, deserializes it into a command object and hands that object to the injected
 * interpreter, whose result becomes the return value. Each rejection before the interpreter is
 * reached returns false and also sends a reply named "Error" with the unsuccessful flag through
 * the injected responder, so the sender gets an answer even when nothing is interpreted.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Siemens.VirtualCommisioning.SVCCOA;

namespace Siemens.VirtualCommisioning.SVCCOACommLibManaged
{
    public class CommandParser : IExecuteCommands
    {
        private readonly ICommandInterpreter _cmdInterpreter;
        private readonly IResponse _cmdResponder;

        public CommandParser(ICommandInterpreter cmdInterpreter, IResponse cmdResponder)
        {
            _cmdInterpreter = cmdInterpreter;
            _cmdResponder = cmdResponder;
        }

        #region Public Methods

        /// <summary>
        /// Entry point for each received message; a null or empty string is answered with an error
        /// reply before any parsing.
        /// </summary>
        public bool Execute(string command)
        {
            if (string.IsNullOrEmpty(command))
            {
                ServiceTracer.TraceError("CommandParser--> Execute: empty command string");
                SendErrorResponse();
                return false;
            }

            ServiceTracer.TraceInfo("execute command parser");

            ServiceTracer.TraceInfo("command: {0}", command);

            return ParseAndExecuteCommand(command);
        }

        #endregion

        #region Private Methods

        private bool ParseAndExecuteCommand(string commandStr)
        {
            if(_cmdInterpreter == null)
            {
                SendErrorResponse();
                return false;
            }

            // ValidateXml has already sent the error reply on each of its failure paths, so none
            // is sent here; sending one would give the sender two replies.
            if(!ValidateXml(commandStr))
            {
                ServiceTracer.TraceError("xml command validation error!");
                return false;
            }

            ServiceTracer.TraceInfo("xml command validated!");

            command cmd;
            var deserializer = new XMLStringDeserializer<command>();

            // The deserializer returns null instead of throwing when the XML does not map onto
            // command, which leads to the else branch.
            cmd = deserializer.DeserializeString(commandStr);

            if (cmd != null)
            {
                return _cmdInterpreter.InterpretCommand(cmd);
            }
            else
            {
                SendErrorResponse();
                return false;
            }
        }

        /// <summary>
        /// Builds validating reader settings from the embedded schema and loads the string through
        /// them. Returns true only when neither the schema load nor the document load and
        /// validation threw.
        /// </summary>
        private bool ValidateXml(string commandStr)
        {
            XmlReaderSettings settings = new XmlReaderSettings();

            using (TextReader CmdReader = new StringReader(commandStr))
            {
                try
                {
                    // The schema is read again on every call from the resource in the assembly
                    // that defines command; a missing resource makes XmlReader.Create throw, which
                    // is caught here.
                    settings.Schemas.Add(null, XmlReader.Create(typeof(command).Assembly.GetManifestResourceStream(CommLibManagedDefinitions.XSDResourcePath)));
                }
                catch (System.Exception ex)
                {
                    ServiceTracer.TraceError("XML add schemas -> exception: {0} {1} ", ex.ToString(), ex.Message);
                    SendErrorResponse();
                    return false;
                }

                settings.ValidationType = ValidationType.Schema;

                // With ValidationType.Schema and no handler in the settings, the reader throws on
                // the first schema error while Load runs, so an invalid command ends in the catch
                // below.
                using (var reader = XmlReader.Create(CmdReader, settings))
                {
                    XmlDocument document = new XmlDocument();
                    System.Xml.Schema.ValidationEventHandler eventHandler = new System.Xml.Schema.ValidationEventHandler(XmlValidationEventHandler);

                    try
                    {
                        document.Load(reader);
                        // Validate checks the loaded tree against the same schemas again; its
                        // findings go to the handler, which only traces them and does not change
                        // the return value.
                        document.Validate(eventHandler);
                    }
                    catch(System.Exception ex)
                    {
                        ServiceTracer.TraceError("XML validation error -> exception: {0}", ex.Message);
                        SendErrorResponse();
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Only traces: errors and warnings are logged at the matching level.
        /// </summary>
        private static void XmlValidationEventHandler(object sender, System.Xml.Schema.ValidationEventArgs e)
        {
            switch (e.Severity)
            {
                case System.Xml.Schema.XmlSeverityType.Error:
                    ServiceTracer.TraceError("Error: {0}", e.Message);
                    break;
                case System.Xml.Schema.XmlSeverityType.Warning:
                    ServiceTracer.TraceWarn("Warning {0}", e.Message);
                    break;
            }
        }

        /// <summary>
        /// The reply carries only the name Error; nothing from the rejected command is echoed back.
        /// </summary>
        private void SendErrorResponse()
        {
            command cmd = new command();
            cmd.name = "Error";
            _cmdResponder.SendResponse(cmd, false);
            return;
        }

        #endregion
    }
}
