/*
 * Serves one named pipe in message mode and passes each received message to an IExecuteCommands
 * callback. A named semaphore in the global namespace, derived from the pipe name, tells clients
 * when the pipe can be connected to. It is created with count 0, released once the asynchronous
 * wait for a client has started, and taken back as soon as a client connects. The connection
 * callback then reads messages until the client leaves; after that the pipe is closed and
 * recreated, and the wait and release are repeated, so one client is served at a time. RequestStop
 * sets a flag that the callback and the rebuild check before acting.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading;
using Siemens.VirtualCommisioning.Utilities;

namespace Siemens.VirtualCommisioning.SVCCOACommLibManaged
{
    public class SVCCPipeConnector : IConnection
    {
        /// <summary>
        /// Created for the connected pipe inside the read loop; Send depends on it, so replies can
        /// be written only after a client has connected.
        /// </summary>
        private StringStreamConverter _streamConverter;
        private IExecuteCommands _executeCommand;
        private NamedPipeServerStream _pipeServer;
        /// <summary>
        /// Created with initial count 0 and maximum 1. Count 1 means a connection wait is pending
        /// and the pipe may be used; count 0 means a client holds the pipe or the pipe is not yet
        /// ready.
        /// </summary>
        private VCSemaphore _pipeAccessSemaphore;
        /// <summary>
        /// Set only by RequestStop and never cleared, so after a stop every later connection
        /// callback and rebuild returns without acting.
        /// </summary>
        private bool _stopRequest;
        private string _pipeName;
        /// <summary>
        /// Chunk size for each pipe read; _pipeSize is used as both the in and out buffer size of
        /// the pipe.
        /// </summary>
        private int _streamBuffSize;
        private int _pipeSize;

        /// <summary>
        /// The semaphore name is derived here from the argument. If the name is null or empty, the
        /// semaphore object stays null and Listen later fails when creating it.
        /// </summary>
        public SVCCPipeConnector(IExecuteCommands executeCommand, string pipeName, int pipeSize, int streamBuffSize)
        {
            InitializeSemaphorObject(pipeName);
            _executeCommand = executeCommand;
            _pipeName = pipeName;
            _pipeSize = pipeSize;
            _streamBuffSize = streamBuffSize;
        }

        #region Public Methods

        /// <summary>
        /// The flag is set before the pipe is closed so that any connection callback running
        /// afterwards returns at its first check. Disconnect returns false when no client is
        /// connected; that result is ignored, and the pipe is closed in every case.
        /// </summary>
        public bool RequestStop()
        {
            _stopRequest = true;

            Disconnect();
            CloseAndDestroyPipe();

            return true;
        }

        /// <summary>
        /// Called once to start serving; later waits are started by the rebuild after each client.
        /// Returns false if creating the semaphore, the pipe or the wait fails.
        /// </summary>
        public bool Listen()
        {
            if (!CreatePipeAndSemaphor())
            {
                ServiceTracer.TraceError("Failed to create pipe objects!");
                return false;
            }

            if (!BeginWaitForConnectionAndSignalReadyToUse())
            {
                ServiceTracer.TraceError("BeginWaitForConnectionAndSignalReadyToUse failed!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false when no client is connected, or when no connection has yet produced a
        /// converter.
        /// </summary>
        public bool Send(string response)
        {
            if (_streamConverter == null)
            {
                ServiceTracer.TraceError("No stream converter!");
                return false;
            }

            if (_pipeServer == null || !_pipeServer.IsConnected)
            {
                ServiceTracer.TraceError("No client connected!");
                return false;
            }

            // The converter reports failure for empty text and when the reply had to be cut to
            // 65534 bytes.
            return _streamConverter.WriteString(response).Succeeded;
        }

        #endregion Public Methods

        #region private methods

        /// <summary>
        /// The semaphore is created first; if that fails, no pipe is made.
        /// </summary>
        private bool CreatePipeAndSemaphor()
        {
            if (!CreatePipeAccessSemaphor())
            {
                ServiceTracer.TraceError("Failed to create pipe semaphor!");
                return false;
            }

            if (!CreatePipe())
            {
                ServiceTracer.TraceError("Failed to create pipe!");
                return false;
            }

            return true;
        }

        private bool CreatePipe()
        {
            if (string.IsNullOrEmpty(_pipeName))
            {
                ServiceTracer.TraceError("Invalid pipe name!");
                return false;
            }

            try
            {
                // A maximum of one server instance means a second instance with the same name
                // cannot be created, which is why the old pipe is disposed before a rebuild.
                // Message mode lets the reader find where each message ends.
                _pipeServer = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, _pipeSize, _pipeSize, GetPipeSecurityObj());
            }
            catch(System.ArgumentOutOfRangeException ex)
            {
                ServiceTracer.TraceError("ArgumentOutOfRangeException: " + ex.ToString());
                return false;
            }
            catch(System.PlatformNotSupportedException ex)
            {
                ServiceTracer.TraceError("PlatformNotSupportedException: " + ex.ToString());
                return false;
            }
            catch(System.IO.IOException ex)
            {
                ServiceTracer.TraceError("IOException: " + ex.ToString());
                return false;
            }

            ServiceTracer.TraceInfo("Pipe has been created.");
            return true;
        }

        /// <summary>
        /// Computes the global name and constructs the wrapper only; the semaphore itself is
        /// created later through Create in CreatePipeAccessSemaphor.
        /// </summary>
        private bool InitializeSemaphorObject(string pipeName)
        {
            var semaphoreName = GetSemaphoreName(pipeName);

            if(!semaphoreName.Succeeded)
            {
                ServiceTracer.TraceError("Can't get semaphore name!");
                return false;
            }

            _pipeAccessSemaphore = new VCSemaphore(semaphoreName.Value);

            return true;
        }

        private bool SignalPipeIsReadyToUse()
        {
            if (_pipeAccessSemaphore == null)
            {
                ServiceTracer.TraceError("Can't access semaphore!");
                return false;
            }

            ServiceTracer.TraceInfo("Try to unlock pipe access semaphor...");
            
            // Raises the count from 0 to 1, letting a client that waits on the semaphore go on to
            // connect.
            if(!_pipeAccessSemaphore.Release())            
            {
                ServiceTracer.TraceError("Release failed!");
                return false;
            }

            ServiceTracer.TraceInfo("Pipe access semaphor has been unlocked.");

            return true;
        }

        private bool SignalPipeIsNotUsable()
        {
            if (_pipeAccessSemaphore == null)
            {
                ServiceTracer.TraceError("Can't access semaphore!");
                return false;
            }

            // Waits without a timeout to take the count back to 0, so further clients block on the
            // semaphore until the pipe has been rebuilt and released again.
            if(!_pipeAccessSemaphore.Lock(Timeout.Infinite))
            {
                ServiceTracer.TraceError("Lock failed!");
                return false;
            }

            ServiceTracer.TraceInfo("Pipe access semaphor has been locked.");

            return true;
        }

        private bool CreatePipeAccessSemaphor()
        {
            if (_pipeName == null)
            {
                ServiceTracer.TraceError("Invalid pipe name!");
                return false;
            }

            if (_pipeAccessSemaphore == null)
            {
                ServiceTracer.TraceError("Can't access semaphore object!");
                return false;
            }

            // Initial count 0 keeps clients out until the first wait is registered; maximum 1
            // matches the single pipe instance.
            if (!_pipeAccessSemaphore.Create(0,1, GetSemaphoreSecurityObject()))
            {
                ServiceTracer.TraceError("Can't create semaphore object!");
                return false;
            }

            ServiceTracer.TraceInfo("Semaphor has been created!");
            return true;
        }

        /// <summary>
        /// Only a connected pipe is disconnected; for a pipe with no client this returns false
        /// without changing anything.
        /// </summary>
        private bool Disconnect()
        {
            if (_pipeServer == null)
            {
                ServiceTracer.TraceError("Can't access pipe!");
                return false;
            }

            if (!_pipeServer.IsConnected)
            {
                ServiceTracer.TraceInfo("Pipe is not connected!");
                return false;
            }
            try
            {
                _pipeServer.Disconnect();
            }
            catch(System.InvalidOperationException ex)
            {
                ServiceTracer.TraceError("InvalidOperationException: {0}", ex.ToString());
                return false;
            }

            ServiceTracer.TraceInfo("Pipe has been disconnected!");

            return true;
        }

        /// <summary>
        /// Runs when the pending wait completes and then runs the whole read loop for that client,
        /// so it returns only after the client disconnects or an error occurs.
        /// </summary>
        private void WaitForConnectionCallBack(IAsyncResult asyncResult)
        {
            if (_stopRequest)
            {
                ServiceTracer.TraceInfo("Stop has been requested, no action!");
                return;
            }

            if (_pipeServer == null)
            {
                ServiceTracer.TraceError("Can't access pipe!");
                return;
            }

            ServiceTracer.TraceInfo("Client connected.");

            // Because the semaphore is taken before the connection is finished, every path that
            // rebuilds the pipe must release it again, which
            // BeginWaitForConnectionAndSignalReadyToUse does.
            if (!SignalPipeIsNotUsable())
            {
                ServiceTracer.TraceError("Pipe lock signal failed!");
                return;
            }

            try 
            {
                _pipeServer.EndWaitForConnection(asyncResult);
            }
            catch(System.ArgumentNullException ex)
            {
                ServiceTracer.TraceError("ArgumentNullException: {0}",ex.ToString());
                return;
            }
            catch(System.InvalidOperationException ex)
            {
                ServiceTracer.TraceError("InvalidOperationException: {0}",ex.ToString());
                return;
            }
            catch(System.IO.IOException ex)
            {
                ServiceTracer.TraceError("IOException: {0}",ex.ToString());
                // A failed connection attempt is handled by replacing the pipe and waiting for the
                // next client.
                RebuildPipeAndBeginWaitForRequest();
                return;
            }

            // The loop works on a local copy, so a concurrent RequestStop that sets the field to
            // null does not cause a null dereference inside the loop.
            var pipeServer = _pipeServer;

            while (pipeServer != null && pipeServer.IsConnected) 
            {
                // A new converter is made for each message, and Send uses this converter to write
                // replies on the current connection.
                _streamConverter = new StringStreamConverter(pipeServer, _streamBuffSize);

                var request = _streamConverter.ReadString();

                // Failed or empty reads are skipped; the loop ends only when the pipe reports that
                // it is no longer connected.
                if (request.Succeeded && !string.IsNullOrEmpty(request.Value))
                {
                    OnReceivingData(request.Value);
                }
            }
            
            ServiceTracer.TraceInfo("Client disconnected.");

            // The rebuild also releases the semaphore again, so the next client can connect.
            RebuildPipeAndBeginWaitForRequest();
        }

        private bool RebuildPipeAndBeginWaitForRequest()
        {
            if (_stopRequest)
            {
                ServiceTracer.TraceInfo("Stop has been requested, no action!");
                return false;
            }

            ServiceTracer.TraceInfo("Rebuild pipe...");

            // The old instance must be closed first, because the pipe allows only one instance of
            // this name.
            CloseAndDestroyPipe();

            if (!CreatePipe())
            {
                ServiceTracer.TraceError("Failed to create pipe!");
                return false;
            }
            
            ServiceTracer.TraceInfo("Pipe has been rebuild.");

            if (!BeginWaitForConnectionAndSignalReadyToUse())
            {
                ServiceTracer.TraceError("BeginWaitForConnectionAndSignalReadyToUse failed!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The callback is registered before the semaphore is released, so a client never sees the
        /// ready signal without a server waiting for it.
        /// </summary>
        private bool BeginWaitForConnectionAndSignalReadyToUse()
        {
            if (_pipeServer == null)
            {
                ServiceTracer.TraceError("Can't access pipe!");
                return false;
            }

            try
            {
                _pipeServer.BeginWaitForConnection(WaitForConnectionCallBack, _pipeServer);
            }
            catch (System.InvalidOperationException ex)
            {
                ServiceTracer.TraceError("InvalidOperationException: {0}", ex.ToString());
                return false;
            }
            catch (System.IO.IOException ex)
            {
                ServiceTracer.TraceError("IOException: {0}", ex.ToString());
                return false;
            }

            if (!SignalPipeIsReadyToUse())
            {
                ServiceTracer.TraceError("Pipe ready to use signal failed!");
                return false;
            }
            
            ServiceTracer.TraceInfo("Wait for a client to connect.");
            
            return true;
        }

        /// <summary>
        /// Administrators, SYSTEM and the owner of the current process token may manage the pipe;
        /// ordinary users get read and write, which lets a client exchange messages.
        /// </summary>
        private PipeSecurity GetPipeSecurityObj()
        {
            /* Set the permission levels for the named pipe: */
            var pipeAccessSecurity = new PipeSecurity();
            //grant the current user full control
            pipeAccessSecurity.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Owner, PipeAccessRights.FullControl, AccessControlType.Allow));
            //grant NT AUTHORITY\SYSTEM full control
            pipeAccessSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),PipeAccessRights.FullControl, AccessControlType.Allow));
            //grant BUILTIN\Administrators full control
            pipeAccessSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            //grant BUILTIN\Power Users read/write
            pipeAccessSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinPowerUsersSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            //grant BUILTIN\Users read/write
            pipeAccessSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));

            return pipeAccessSecurity;
        }

        /// <summary>
        /// Users get Modify and Synchronize, the rights needed to release the semaphore and to wait
        /// on it, so client processes under other accounts can take part in the handshake.
        /// </summary>
        private SemaphoreSecurity GetSemaphoreSecurityObject()
        {
            var semaphoreSecurity = new SemaphoreSecurity();
            //grant the current user full control 
            semaphoreSecurity.AddAccessRule(new SemaphoreAccessRule(WindowsIdentity.GetCurrent().Owner, SemaphoreRights.FullControl, AccessControlType.Allow));
            //grant NT AUTHORITY\SYSTEM full control
            semaphoreSecurity.AddAccessRule(new SemaphoreAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), SemaphoreRights.FullControl, AccessControlType.Allow));
            //grant BUILTIN\Administrators full control
            semaphoreSecurity.AddAccessRule(new SemaphoreAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), SemaphoreRights.FullControl, AccessControlType.Allow));
            //grant BUILTIN\Power Users modify
            semaphoreSecurity.AddAccessRule(new SemaphoreAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinPowerUsersSid, null), SemaphoreRights.Modify | SemaphoreRights.Synchronize, AccessControlType.Allow));
            //grant BUILTIN\Users modify
            semaphoreSecurity.AddAccessRule(new SemaphoreAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), SemaphoreRights.Modify | SemaphoreRights.Synchronize, AccessControlType.Allow));

            return semaphoreSecurity;
        }

        private VCResult<string> GetSemaphoreName(string pipeName)
        {
            var semaphoreName = new VCResult<string>();

            if (string.IsNullOrEmpty(pipeName))
            {
                ServiceTracer.TraceError("Invalid pipe name!");
                return semaphoreName;
            }

            // The Global\ prefix places the semaphore in the namespace shared by all sessions; for
            // a pipe named MyPipe the name is Global\MyPipe_AccessSemaphor.
            var globalSemaphoreName = @"Global\" + pipeName + CommLibManagedDefinitions.vcCommLibPipeReadyObjectNamePostfix;
            return new VCResult<string>(globalSemaphoreName, true);
        }

        /// <summary>
        /// Runs on the connection callback's thread, so the next message is not read until Execute
        /// returns.
        /// </summary>
        private void OnReceivingData(string data)
        {
            if (_executeCommand != null)
            {
                ServiceTracer.TraceInfo("call Command CB");
                _executeCommand.Execute(data);
            }
            else
            {
                ServiceTracer.TraceError("ERROR: call Command CB");
            }
        }

        /// <summary>
        /// Close and Dispose release the pipe, and the field is set to null so that Send,
        /// Disconnect and the callback see that no pipe exists.
        /// </summary>
        private void CloseAndDestroyPipe()
        {
            if (_pipeServer == null)
            {
                ServiceTracer.TraceError("No pipe, nothing to close!");
                return;
            }

            _pipeServer.Close();
            _pipeServer.Dispose();
            _pipeServer = null;

            ServiceTracer.TraceInfo("Pipe has been closed.");
        }

        #endregion
    }
}
