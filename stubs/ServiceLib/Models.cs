// Stand-in for the host library's enums and models: only the members that the view calls, plus
// the lists that the config file holds.
namespace ServiceLib.Enums
{
    public enum ESpeedActionType
    {
        Realping
    }
}

namespace ServiceLib.Models.Configs
{
    using ServiceLib.Models.Entities;

    public class Config
    {
        /// <summary>The selected server.</summary>
        public string IndexId { get; set; } = "";

        /// <summary>The subscription that pasted servers go to; "" for none.</summary>
        public string SubIndexId { get; set; } = "";

        public GuiItem GuiItem { get; set; } = new();

        public List<SubItem> SubItems { get; set; } = new();

        public List<ProfileItem> ProfileItems { get; set; } = new();
    }

    public class GuiItem
    {
        public bool AutoRun { get; set; }
    }
}

namespace ServiceLib.Models.Entities
{
    public class SubItem
    {
        public string Id { get; set; } = "";
        public string Remarks { get; set; } = "";
        public string Url { get; set; } = "";
        public int AutoUpdateInterval { get; set; }
    }

    public class ProfileItem
    {
        public string IndexId { get; set; } = "";
        public string Remarks { get; set; } = "";
        public string Address { get; set; } = "";
        public int Port { get; set; }
        public string Subid { get; set; } = "";
    }
}

namespace ServiceLib.Models.Dto
{
    public class ProfileItemModel
    {
        public string IndexId { get; set; } = "";
        public string Remarks { get; set; } = "";
    }

    public class SpeedTestResult
    {
        public string IndexId { get; set; } = "";
        public string Delay { get; set; } = "";
    }
}
