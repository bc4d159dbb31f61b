using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace EvdeLia.Components.Pages;

[Authorize(Policy = PermissionConstants.PagePolicyPrefix + "/weather-station")]
public partial class WeatherStation : ComponentBase, IDisposable
{
    private DateTime _now = DateTime.Now;
    private System.Threading.Timer? _timer;

    protected override void OnInitialized()
    {
        // Update every second so the clock and countdown keep running
        _timer = new System.Threading.Timer(_ => InvokeAsync(() =>
        {
            _now = DateTime.Now;
            StateHasChanged();
        }), null, 0, 1000);
    }

    private void GotoIpAddress()
    {
        var ip = DataLogger.GetLocalIPAddress();
        Navigation.NavigateTo("http://" + ip, true);
    }

    private async Task StartService()
    {
        DataLogger.StartCommunication();
        // The 3 s wait lets the service change state before the active logger is read back. The
        // same pattern is used for stop and restart.
        await Task.Delay(TimeSpan.FromSeconds(3));
        DataLogger.ReadActiveDataLogger();
    }

    private async Task StopService()
    {
        DataLogger.StopCommunication();
        await Task.Delay(TimeSpan.FromSeconds(3));
        DataLogger.ReadActiveDataLogger();
    }

    private async Task RestartService()
    {
        DataLogger.RestartMyService();
        await Task.Delay(TimeSpan.FromSeconds(3));
        DataLogger.ReadActiveDataLogger();
    }

    public void Dispose()
    {
        // Stops further ticks once the component is removed.
        _timer?.Dispose();
    }
}
