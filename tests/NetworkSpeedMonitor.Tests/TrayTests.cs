/*
 * Runs the tray's context menu without a screen. It builds TrayApplicationContext from the start's
 * services on a UI context of this thread, clicks menu items and checks that each change lands in
 * MonitorSettings. The menu and header are private fields, so they are read by reflection.
 */
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services;
using NetworkSpeedMonitor.UI;

namespace NetworkSpeedMonitor.Tests;

/// <summary>The tray's menu jobs that need no screen interaction, on the context the start creates.</summary>
[Collection("data folder")]
public class TrayTests
{
    [Fact]
    public void MenuItems_PauseTaskbarAndUnit_ReachTheSettings_AndTheHeaderShowsTodaysCount()
    {
        S.SetLanguage("en");
        using var ui = new Control();
        _ = ui.Handle;
        SynchronizationContext.SetSynchronizationContext(new ControlContext(ui));
        using var host = Program.BuildHost();
        var settings = host.Services.GetRequiredService<IOptionsMonitor<MonitorSettings>>();
        host.Services.GetRequiredService<UserSettingsStore>().Update(s =>
        { s.MonitoringPaused = false; s.SpeedUnit = "AutoBits"; s.TaskbarDisplayMode = "Floating"; s.Language = "en"; s.MaxTestsPerDay = 3; });
        using var tray = ActivatorUtilities.CreateInstance<TrayApplicationContext>(host.Services);
        // Reads a private instance field by name. A renamed field makes this throw rather than
        // pass.
        T Field<T>(string name) => (T)typeof(TrayApplicationContext).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray)!;
        var menu = Field<ContextMenuStrip>("_menu");
        ToolStripMenuItem Item(ToolStripItemCollection items, string text) =>
            items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);

        // With MaxTestsPerDay at 3 and no tests recorded today, the header reads 0/3.
        Assert.Equal("Today 0/3", Field<MenuHeaderItem>("_header").Summary);

        Item(menu.Items, S.TrayPause).PerformClick();
        Assert.True(settings.CurrentValue.MonitoringPaused);
        // After pausing, the same menu entry is labelled Resume, and exactly one such item must
        // exist.
        Assert.NotNull(Item(menu.Items, S.TrayResume));

        var taskbar = Item(menu.Items, S.TbMenu);
        Item(taskbar.DropDownItems, S.TbModeOff).PerformClick();
        Assert.Equal("Off", settings.CurrentValue.TaskbarDisplayMode);
        Item(taskbar.DropDownItems, S.TbMenuShowPing).PerformClick();
        Assert.True(settings.CurrentValue.ShowPingInTaskbar);
        // Units are listed by their display label, so the item is found through TbUnitLabel, and
        // clicking it stores the code MBps.
        Item(Item(taskbar.DropDownItems, S.TbMenuUnit).DropDownItems, S.TbUnitLabel("MBps")).PerformClick();
        Assert.Equal("MBps", settings.CurrentValue.SpeedUnit);
    }
}
