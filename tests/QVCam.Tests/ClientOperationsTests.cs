using TelsaTix;
using Xunit;

namespace TelsaTix.Tests;

public class ClientOperationsTests
{
    [Fact]
    public void Validate_refuses_an_ad_link_that_is_not_https()
    {
        var response = new OperationsResponse();
        response.Config.Banner.Link = "http://camera-service.example/offer";
        var error = Assert.Throws<InvalidDataException>(() => ClientOperations.Validate(response));
        Assert.Equal("广告链接无效", error.Message);
    }
}
