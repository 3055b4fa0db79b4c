/*
 * Immutable value bundling an outage count with total, longest, Isp and Gateway figures.
 */
namespace NetworkSpeedMonitor.UI;

/// <summary>
/// Record struct equality compares all five fields by value.
/// </summary>
public readonly record struct OutageSummaryText(int Count, double Total, double Longest, double Isp, double Gateway);
