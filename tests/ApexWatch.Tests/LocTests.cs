using FenvaRia.ApexWatch.Core;
using Xunit;

namespace ApexWatch.Tests
{
    public class LocTests
    {
        [Fact]
        public void Languages_FollowNativeNames()
        {
            Assert.Equal(Loc.NativeNames.Length, LocStrings.Languages.Length);
        }
    }
}
