using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using SellaNor.Api;

namespace SellaNor.Tests.Api;

/// <summary>The branch's live channel: a kitchen screen connected to /hubs/pos hears NewTicket when a bill is sent.</summary>
[Collection("api")]
public class HubApiTests(ApiFixture fx)
{
    [Fact]
    public async Task A_hub_client_of_the_branch_receives_NewTicket_when_an_order_is_sent()
    {
        var (c, login) = await fx.LoginAsync();
        // The PWA passes the token as access_token in the query string, which Program reads on the hub path.
        var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(fx.Factory.Server.BaseAddress, Program.HubPath + "?access_token=" + Uri.EscapeDataString(login.Token)), o =>
            {
                o.Transports = HttpTransportType.LongPolling;
                o.HttpMessageHandlerFactory = _ => fx.Factory.Server.CreateHandler();
            })
            .Build();
        var got = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        hub.On("NewTicket", () => got.TrySetResult());
        await hub.StartAsync();
        try
        {
            var order = await OrdersApiTests.Open(c, fx, fx.TableIds[6]);
            await OrdersApiTests.Add(c, order.Id, fx.TeaId, 1);
            await ApiFixture.Ok(await c.PostAsync($"/api/orders/{order.Id}/send", null));
            await got.Task.WaitAsync(TimeSpan.FromSeconds(15));
        }
        finally { await hub.DisposeAsync(); }
    }
}
