namespace NetworkSpeedMonitor.Services;

// One line in the CSV measurement log.
public sealed record CsvRow(
    DateTime Date,
    string NetworkName,
    string ConnectionType,
    string AdapterName,
    double? Download,           //-- Mbps
    double? Upload,             //-- Mbps
    double? Ping,               //-- ms
    double? Jitter,             //-- ms
    double? Loss,               //-- %
    string Isp,
    string Server,
    string Location,
    string Type,
    string Status,
    string Error,
    string Bufferbloat = "",
    string Diagnosis = "",
    string Backend = ""
);
