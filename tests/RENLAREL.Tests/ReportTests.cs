using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Xunit;

namespace RENLAREL.Tests;

/// <summary>
/// The DevExpress report designer and query builder, as Startup registers them.
/// </summary>
public class ReportTests : IClassFixture<StartTests.App>
{
    private readonly StartTests.App app;

    public ReportTests(StartTests.App app)
    {
        this.app = app;
    }

    [Theory]
    [InlineData("api/ReportDesigner/LOCAL/RENLAREL/DXXRD")]
    [InlineData("api/ReportDesigner/LOCAL/RENLAREL/DXXQB")]
    public async Task DesignerAndQueryBuilderReachTheirControllerService(string route)
    {
        var client = this.app.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("anna:secret")));

        var response = await client.PostAsync(route, null);

        // The stand-in's controller services render nothing and answer 501; without them the controller cannot be created.
        Assert.Equal(HttpStatusCode.NotImplemented, response.StatusCode);
    }
}
