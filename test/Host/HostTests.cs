/*
 * Checks the HTTP API's sign-in: the store list answers 401 when the factory's client has no user
 * or an unknown user id, and 200 for the factory's admin.
 */
using System.Net;

namespace Jalrinix.SparePart.Host;

public class HostTests : IClassFixture<SparePartFactory>
{
    private readonly SparePartFactory _factory;
    public HostTests(SparePartFactory factory) { _factory = factory; }

    [Fact]
    public async Task App_services_answer_only_the_bearer_users_of_the_sign_in_stand_in()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await _factory.ClientFor(null).GetAsync("/api/app/store/list")).StatusCode);
        // A new random id matches no known user, so it is refused just like a client with no user.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _factory.ClientFor(Guid.NewGuid()).GetAsync("/api/app/store/list")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _factory.ClientFor(SparePartFactory.AdminId).GetAsync("/api/app/store/list")).StatusCode);
    }
}
