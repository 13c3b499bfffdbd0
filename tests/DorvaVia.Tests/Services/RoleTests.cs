using DorvaVia.Client.Services;
using DorvaVia.Core.Api;
using Xunit;

namespace DorvaVia.Tests.Services;

public class RoleTests
{
    [Theory]
    //                        guest  support senior admin  super  manager connect
    [InlineData(UserRole.Guest, true, false, false, false, false, false, false)]
    [InlineData(UserRole.Support, false, true, false, false, false, false, true)]
    [InlineData(UserRole.SeniorSupport, false, true, true, false, false, true, true)]
    [InlineData(UserRole.Admin, false, false, false, true, false, true, true)]
    [InlineData(UserRole.SuperAdmin, false, false, false, true, true, true, false)]
    public void EachRoleMayDoItsOwnPart(UserRole role, bool guest, bool support, bool senior, bool admin, bool super, bool manager, bool connect)
    {
        using var api = new ApiClient("http://127.0.0.1:1");
        var session = new UserSession(api, new LoginResponse("t", DateTime.UtcNow, new UserDto(1, "u", "U", role)));

        Assert.Equal((guest, support, senior, admin, super, manager, connect),
            (session.IsGuest, session.IsSupport, session.IsSenior, session.IsAdmin, session.IsSuperAdmin, session.IsManager, session.CanConnect));
        Assert.Equal(!guest, session.CanCreateGuests);
    }
}
