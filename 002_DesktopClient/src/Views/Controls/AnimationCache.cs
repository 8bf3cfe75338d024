/*
 * Keeps one shared map per key type from keys to Storyboards, reached through the static Instance;
 * Get returns null for an unknown key and Set replaces any earlier entry.
 */
using System.Collections.Generic;
using System.Windows.Media.Animation;

namespace DesktopClient.Views.Controls
{
    public class AnimationCache<T>
    {
        public static readonly AnimationCache<T> Instance = new AnimationCache<T>();

        private readonly Dictionary<T, Storyboard> Animations = new Dictionary<T, Storyboard>();

        public Storyboard Get(T key)
        {
            if (Animations.ContainsKey(key) == false)
                return null;
            return Animations[key];
        }


        public void Set(T key,  Storyboard story)
        {
            Animations[key] = story;
        }
    }
}
