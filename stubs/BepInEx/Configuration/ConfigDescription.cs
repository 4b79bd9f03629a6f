// Stand-in for BepInEx (BepInEx.dll): ConfigDescription, the description text and optional value range of a setting.
// Not the real mod loader.
namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }
    }
}
