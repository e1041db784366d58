/*
 * Contracts that connect the layers: a connection such as SVCCPipeConnector feeds raw strings to
 * IExecuteCommands, the parser passes parsed commands to ICommandInterpreter, and replies go out
 * through IResponse with a success flag.
 */
using System.Collections.Generic;
using Siemens.VirtualCommisioning.SVCCOA;

namespace Siemens.VirtualCommisioning.SVCCOACommLibManaged
{
    public interface ICommandInterpreter
    {
        bool InterpretCommand(command cmd);
    }

    public interface IConnection
    {
        bool Listen();

        bool RequestStop();
    }

    public interface IExecuteCommands
    {
        bool Execute(string command);
    }

    public interface IResponse
    {
        bool SendResponse(command cmd, bool successful);

        bool SendResponse(command cmd, string detailParamValue, bool successful);

        bool SendResponseWithReturnValues(command cmd, List<parameter> lParams, bool successful);
    }
}
