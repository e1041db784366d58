namespace Siemens.VirtualCommisioning.SVCCOACommLibManaged
{
    /// <summary>
    /// Constants for the embedded schema resource and for the suffix that turns a pipe name into
    /// its semaphore name.
    /// </summary>
    internal class CommLibManagedDefinitions
    {
        //! resource that contains the c# specific part of commands.xml that defines the command xml format
        public const string XSDResourcePath = "Siemens.VirtualCommisioning.SVCCOA.XSD.svccoa.xsd";

        //! postfix for pipe access semaphore name
        public const string vcCommLibPipeReadyObjectNamePostfix = "_AccessSemaphor";

    }

    
}
