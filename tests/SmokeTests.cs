using Xunit;
namespace RenvaTo.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Settings() { Assert.Equal(new System.Collections.Generic.List<string>{"universal"}, new AppSettings().EnabledPools()); }
    }
}
