/*
 * Adds each authenticated connection to a SignalR group for its company and branch, taken from
 * token claims, so server code can broadcast to every client of one branch by the name BranchGroup
 * builds.
 */
namespace SellaNor.Api.Hubs;

using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Authorization;
using System.Security.Claims;

/// <summary>
/// SignalR hub. Clients connect to group "branch:{CompanyCode}:{BranchId}"
/// </summary>
[Authorize]
public class PosHub : Hub
{
    public static string BranchGroup(string companyCode, int branchId)
        => $"branch:{companyCode}:{branchId}";

    public override async Task OnConnectedAsync()
    {
        var companyCode = Context.User?.FindFirst("company_code")?.Value;
        var branchIdStr  = Context.User?.FindFirst("branch")?.Value;
        // A missing company code or a non-numeric branch claim skips grouping; the connection
        // still opens but gets no branch broadcasts.
        if (!string.IsNullOrEmpty(companyCode) && int.TryParse(branchIdStr, out var branchId))
            await Groups.AddToGroupAsync(Context.ConnectionId, BranchGroup(companyCode, branchId));
        await base.OnConnectedAsync();
    }
}
