/*
 * Declares an object-file result holder.
 */
using NiceIO;
using Unity.IL2CPP.Common;

namespace Unity.IL2CPP.Building
{
    public class ProvideObjectResult
    {
        public NPath ObjectFile;
    }
}
