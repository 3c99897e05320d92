using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace EasyWin.Tests
{
    public class Smoke
    {
        [Fact]
        public void Loads() { Assert.True(System.IO.File.Exists(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "libwin32stub.so"))); }
    }
}
