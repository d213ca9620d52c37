// Stands in for the unpublished Sellerix.SignalR library: only the members that this project calls.
namespace Sellerix.SignalR.Configuration
{
    public class SignalRConfigurionDetails
    {
        public string Url { get; set; }
        public string HubName { get; set; }
        public string EventName { get; set; }
    }

    public interface IConfiguration
    {
        SignalRConfigurionDetails[] Connections { get; }
    }
}

namespace Sellerix.SignalR.Configuration.Editor
{
    public class SignalRConfiguration : IConfiguration
    {
        public SignalRConfigurionDetails[] Connections { get; set; }
    }
}
