using TalvaTor.Studio.Services;
using TalvaTor.Studio.ViewModels;
using TalvaTor.Tests.Common;

namespace TalvaTor.Studio.Tests;

[Collection(nameof(AppSession))]
public class ConnectTests : IClassFixture<BackendProcess>
{
    private readonly BackendProcess _backend;
    public ConnectTests(BackendProcess backend) => _backend = backend;

    [Fact]
    public async Task Sign_in_picks_the_workspace_and_saves_the_session()
    {
        var connected = false;
        var vm = new ConnectViewModel { BackendUrl = _backend.Url, Email = "dev@devseed.example", Password = "wrong" };
        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.False(vm.IsLoggedIn);
        Assert.Contains("401", vm.ErrorMessage);

        vm.Password = "dev123";
        vm.OnConnected = () => connected = true;
        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.True(vm.IsLoggedIn);
        Assert.Equal("ws-dev", vm.SelectedWorkspace?.Id);

        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.True(connected);
        Assert.True(AppSession.Config.IsConfigured);
        Assert.Equal("ws-dev", AppSession.Config.WorkspaceId);
        Assert.Equal(_backend.Url, AppSession.BackendUrl);
    }
}
