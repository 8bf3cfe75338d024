/*
 * Provides a control that holds five untyped dependency properties, Object1 to Object5, so markup
 * can bind values onto an element and code can read them back from it. Object1 registers a change
 * callback and the other four default to null.
 */
namespace DesktopClient.Logic
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Неординарный способ привязки данных к определенному контроллу
    /// </summary>
    public class TagObject : Control
    {
        /// <summary>
        /// The registered names must match the CLR property names, because bindings in XAML find
        /// the property by name and then call SetValue and GetValue directly.
        /// </summary>
        public static readonly DependencyProperty Object1Property = DependencyProperty.Register("Object1", typeof(object), typeof(TagObject), new PropertyMetadata(UpdateObject1Callback));
        public static readonly DependencyProperty Object2Property = DependencyProperty.Register("Object2", typeof(object), typeof(TagObject), new PropertyMetadata(default(object)));
        public static readonly DependencyProperty Object3Property = DependencyProperty.Register("Object3", typeof(object), typeof(TagObject), new PropertyMetadata(default(object)));
        public static readonly DependencyProperty Object4Property = DependencyProperty.Register("Object4", typeof(object), typeof(TagObject), new PropertyMetadata(default(object)));
        public static readonly DependencyProperty Object5Property = DependencyProperty.Register("Object5", typeof(object), typeof(TagObject), new PropertyMetadata(default(object)));

        /// <summary>
        /// Runs on every change of Object1, but it reads neither d nor e, so a change has no effect
        /// beyond storing the value.
        /// </summary>
        private static void UpdateObject1Callback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// WPF bindings skip these wrappers, so any logic added to a getter or setter would run
        /// only for code that assigns the property directly, never for a binding; put such logic in
        /// a property callback instead.
        /// </summary>
        public object Object1
        {
            get
            {
                return GetValue(Object1Property);
            }

            set
            {
                SetValue(Object1Property, value);
            }
        }

        public object Object2
        {
            get
            {
                return GetValue(Object2Property);
            }

            set
            {
                SetValue(Object2Property, value);
            }
        }

        public object Object3
        {
            get
            {
                return GetValue(Object3Property);
            }

            set
            {
                SetValue(Object3Property, value);
            }
        }

        public object Object4
        {
            get
            {
                return GetValue(Object4Property);
            }

            set
            {
                SetValue(Object4Property, value);
            }
        }

        public object Object5
        {
            get
            {
                return GetValue(Object5Property);
            }

            set
            {
                SetValue(Object5Property, value);
            }
        }
    }
}
