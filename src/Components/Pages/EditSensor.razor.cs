/*
 * Loads one sensor with its board and type for editing. On save it copies the editable fields onto
 * a freshly loaded row, shows a success message for one second and returns to the sensor list.
 */
using EvdeLia.Data;
using EvdeLia.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Components.Pages;

public partial class EditSensor
{
    [Parameter] public int SensorId { get; set; }

    private Sensor sensor = null!;
    private bool isLoading = true;
    private bool isSaving = false;
    private string message = string.Empty;

    protected override async Task OnInitializedAsync()
    {
        await LoadSensor();
    }

    /// <summary>
    /// A missing sensor leaves the field null despite its non-null declaration; SaveSensor checks
    /// for that.
    /// </summary>
    private async Task LoadSensor()
    {
        isLoading = true;
        using var db = await DbFactory.CreateDbContextAsync();
        
        sensor = await db.Sensors
            .Include(s => s.Board)
            .Include(s => s.SensorType)
            .FirstOrDefaultAsync(s => s.SensorId == SensorId);
        
        isLoading = false;
    }

    /// <summary>
    /// Only alias, description, poll interval, retention and the enabled state are copied; other
    /// changes to the loaded object are not saved. Errors show the exception text and keep the user
    /// on the page.
    /// </summary>
    private async Task SaveSensor()
    {
        if (sensor == null) return;

        message = string.Empty;
        isSaving = true;

        try
        {
            using var db = await DbFactory.CreateDbContextAsync();
            var existingSensor = await db.Sensors.FirstOrDefaultAsync(s => s.SensorId == SensorId);
            
            if (existingSensor == null)
            {
                message = "Sensor not found.";
                return;
            }

            existingSensor.AliasName = sensor.AliasName;
            existingSensor.Description = sensor.Description;
            existingSensor.PollIntervalSeconds = sensor.PollIntervalSeconds;
            existingSensor.RetentionDays = sensor.RetentionDays;
            existingSensor.IsEnabled = sensor.IsEnabled;
            existingSensor.UpdatedAtUtc = DateTime.UtcNow;
            
            await db.SaveChangesAsync();
            
            // Show success message and navigate back
            message = "Sensor saved successfully!";
            // Keeps the success message visible for one second before navigating away.
            await Task.Delay(1000);
            Navigation.NavigateTo("/sensors");
        }
        catch (Exception ex)
        {
            message = $"Error: {ex.Message}";
        }
        finally
        {
            isSaving = false;
        }
    }
}
