/*
 * Binds a XAML property two-way to the static Settings object, which is read when each instance is
 * constructed.
 */
namespace DesktopClient
{
    using System.Configuration;
    using System.Windows.Data;

    public class GetSetting : Binding
    {
        public static ApplicationSettingsBase Settings { get; set; }

        public GetSetting()
        {
            Initialize();
        }

        public GetSetting(string path)
            : base(path)
        {
            Initialize();
        }

        private void Initialize()
        {
            // Later reassignment of Settings leaves bindings that already exist unchanged.
            this.Source = Settings;
            this.Mode = BindingMode.TwoWay;
        }
    }
}
