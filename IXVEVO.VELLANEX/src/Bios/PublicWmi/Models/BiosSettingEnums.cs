namespace IXVEVO.VELLANEX.Bios.PublicWmi.Models
{
    /// <summary>The kind of a BIOS setting.</summary>
    public enum BiosSettingType { Enumeration, Integer, List, Password, String }

    /// <summary>How a BIOS setting may be accessed.</summary>
    public enum BiosSettingAccessModeType { WriteOnly }

    /// <summary>Whether a BIOS setting is shown.</summary>
    public enum BiosSettingVisibilityType { }
}
