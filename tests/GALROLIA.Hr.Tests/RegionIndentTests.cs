using CloudHost;
using Xunit;

namespace GALROLIA.Hr.Tests
{
    public class RegionIndentTests
    {
        [Fact]
        public void DelSubWithoutIdIsRefusedByTheParameterCheck()
        {
            var result = ApiHost.Call("business.virtual.regionindent.delsub", "{\"id\":\"\"}");

            Assert.False(result.Success);
            Assert.Contains("[id]", result.MessageInfo);
        }
    }
}
