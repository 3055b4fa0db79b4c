/*
 * Single-method contract that returns the current Wi-Fi status record.
 */
namespace NetworkSpeedMonitor.Services;
using NetworkSpeedMonitor.Models;
public interface IWifiInfoProvider
{
    WifiStatus GetCurrent();
}
