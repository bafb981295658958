// Stand-in for BepInEx.Configuration.ConfigDescription: a setting's description and acceptable values.
namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        /// <summary>
        /// Unlike BepInEx, tags are dropped here, with no Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }
}
