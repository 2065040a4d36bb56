using System.IO;
using Xunit;

namespace TalveNex.Tests
{
    public class EngineTests
    {
        [Fact]
        public void Smoke() { Assert.True(Disk.IsHash(new string('a', 64))); }
    }
}
