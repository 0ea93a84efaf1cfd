using System.Runtime.InteropServices;
using Xunit;

namespace Focus.Tests
{
    /// <summary>
    /// A test that needs the V8 script engine: it runs on x64 and is skipped elsewhere.
    /// </summary>
    public sealed class V8FactAttribute : FactAttribute
    {
        public V8FactAttribute()
        {
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            {
                Skip = "ClearScript serves no linux-arm64 native library";
            }
        }
    }
}
