/*
 * Tests CommandParser with recording doubles: RecordingInterpreter keeps every command it is
 * handed, and RecordingResponder keeps each answered command with its success flag. A valid
 * command must reach the interpreter and get no answer from the parser. A command without a name,
 * an empty message or a parser without an interpreter must each give false and exactly one failed
 * answer named Error. Malformed XML must deserialize to null.
 */
using System.Collections.Generic;
using System.Linq;
using Siemens.VirtualCommisioning.SVCCOA;
using Siemens.VirtualCommisioning.SVCCOACommLibManaged;
using Xunit;

namespace SVCCOACommLibManaged.Tests
{
    public class RecordingInterpreter : ICommandInterpreter
    {
        public readonly List<command> Commands = new List<command>();

        public bool InterpretCommand(command cmd)
        {
            Commands.Add(cmd);
            // It always succeeds, so any failure a test sees comes from the parser.
            return true;
        }
    }

    public class RecordingResponder : IResponse
    {
        public readonly List<KeyValuePair<command, bool>> Answers = new List<KeyValuePair<command, bool>>();

        public bool SendResponse(command cmd, bool successful)
        {
            Answers.Add(new KeyValuePair<command, bool>(cmd, successful));
            return true;
        }

        /// <summary>
        /// Both other overloads record only the command and the flag and drop the detail text and
        /// return values, so the tests check just the name and the success flag.
        /// </summary>
        public bool SendResponse(command cmd, string detailParamValue, bool successful)
        {
            return SendResponse(cmd, successful);
        }

        public bool SendResponseWithReturnValues(command cmd, List<parameter> lParams, bool successful)
        {
            return SendResponse(cmd, successful);
        }
    }

    public class CommandParserTests
    {
        public const string ValidCommand = "<command name=\"Move\"><parameter name=\"x\" value=\"1\" /><parameter name=\"y\" value=\"2\" /></command>";

        [Fact]
        public void ValidCommandReachesInterpreter()
        {
            var interpreter = new RecordingInterpreter();
            var responder = new RecordingResponder();

            Assert.True(new CommandParser(interpreter, responder).Execute(ValidCommand));

            // Assert.Single also fails if the interpreter was called more than once.
            var cmd = Assert.Single(interpreter.Commands);
            Assert.Equal("Move", cmd.name);
            Assert.Equal(new[] { "x=1", "y=2" }, cmd.parameters.Select(p => p.name + "=" + p.value));
            // On success the parser sends no answer of its own.
            Assert.Empty(responder.Answers);
        }

        [Theory]
        [InlineData(true, "<command><parameter name=\"x\" value=\"1\" /></command>")]
        [InlineData(true, "")]
        [InlineData(false, ValidCommand)]
        public void FailingCommandIsAnsweredWithError(bool withInterpreter, string message)
        {
            var interpreter = new RecordingInterpreter();
            var responder = new RecordingResponder();

            // With a null interpreter, even the valid command fails.
            Assert.False(new CommandParser(withInterpreter ? interpreter : null, responder).Execute(message));

            Assert.Empty(interpreter.Commands);
            var answer = Assert.Single(responder.Answers);
            // The answered command is a new one named Error, not the command that was received.
            Assert.Equal("Error", answer.Key.name);
            Assert.False(answer.Value);
        }

        [Fact]
        public void MalformedXmlDeserializesToNull()
        {
            // The command element is never closed.
            Assert.Null(new XMLStringDeserializer<command>().DeserializeString("<command name=\"Move\">"));
        }
    }
}
