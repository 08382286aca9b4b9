/*
 * The interfaces that the Windows Runtime metadata of the bridge classes names: the static-member
 * interfaces of GCHandledObjects and UtilsBridge (the static members themselves are called
 * directly), the class interface of AssemblyProvider and the activation factory of
 * SerializationReaderAdapter (which is made with new).
 */
namespace WinRTBridge
{
    internal interface IGCHandledObjectsStatic
    {
    }

    internal interface IUtilsStatic
    {
    }

    internal interface IAssemblyProviderClass
    {
    }

    internal interface ISerializationReaderFactory
    {
    }
}
