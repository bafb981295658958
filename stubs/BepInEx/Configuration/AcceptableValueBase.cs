// Stand-in for BepInEx.Configuration.AcceptableValueBase: a rule that limits a setting's values.
namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        // The "# Acceptable ..." comment line written above the setting.
        public abstract string ToDescriptionString();
    }
}
