/*
 * Attaches an integer duration to enum members. Get reads it back by reflection from the field
 * that value.ToString() names. It returns 0 when no such field exists, for example for an
 * undefined or combined flags value, or when the field has no attribute.
 */
namespace DesktopClient.Model
{
    using System;

    [Serializable]
    public sealed class SoundDuration : Attribute
    {
        public int Duration { get; set; }

        public SoundDuration(int duration)
        {
            this.Duration = duration;
        }

        public static int Get(Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            if (field == null)
            {
                return 0;
            }

            object[] attrs = field.GetCustomAttributes(typeof(SoundDuration), false);

            var duration = attrs.Length > 0 ? ((SoundDuration)attrs[0]).Duration : 0;

            return duration;
        }
    }
}
