/*
 * Adds a DropCommand attached property for WPF elements. Setting it on a UIElement turns on
 * AllowDrop and subscribes that element's Drop event once, through a listener that wraps the
 * shared static Instance. When a drop happens, OnDrop reads the element's current command and runs
 * it with the dropped data if CanExecute agrees. Elements that are not UIElements are ignored.
 */
using System.Windows;
using System.Windows.Input;
using DesktopClient.Classes;

namespace DesktopClient.Logic
{
    public class DragDropCommands : DependencyObject
    {
        static readonly DragDropCommands Instance = new DragDropCommands();

        public static readonly DependencyProperty DropCommandProperty
           = DependencyProperty.RegisterAttached("DropCommand", typeof(ICommand), typeof(DragDropCommands),
               new PropertyMetadata(DropCommandCallback));

        static readonly DependencyProperty DropHandlerAddedProperty
           = DependencyProperty.RegisterAttached("DropHandlerAdded", typeof(bool), typeof(DragDropCommands),
               new PropertyMetadata(false));

        static void DropCommandCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement uie = d as UIElement;

            if (uie == null) return;

            uie.AllowDrop = true;
            // Because the command is read at drop time, replacing it needs no new subscription,
            // and this flag stops a second handler from being added. Clearing the command leaves
            // the handler in place, and OnDrop then does nothing.
            if ((bool)uie.GetValue(DropHandlerAddedProperty)) return;
            WeakEventListener<DragDropCommands, UIElement, DragEventArgs> weakEventListener = new WeakEventListener<DragDropCommands, UIElement, DragEventArgs>(Instance, uie);
            weakEventListener.OnEventAction = (i, s, args) => i.OnDrop(s, args);

            // handledEventsToo makes the command fire even when a child control has already
            // handled the drop. The handler is added only the first time the property is set on
            // an element.
            uie.AddHandler(UIElement.DropEvent, new DragEventHandler(weakEventListener.OnEvent), handledEventsToo: true);
            uie.SetValue(DropHandlerAddedProperty, true);
        }

        void OnDrop(object sender, DragEventArgs e)
        {
            var uie = (UIElement)sender;
            ICommand command = GetDropCommand(uie);
            if (command == null) return;

            // The same IDataObject from the drop goes to both CanExecute and Execute.
            if (!command.CanExecute(e.Data)) return;

            command.Execute(e.Data);
        }

        public static void SetDropCommand(UIElement element, ICommand value)
        {
            element.SetValue(DropCommandProperty, value);
        }

        public static ICommand GetDropCommand(UIElement element)
        {
            return (ICommand)element.GetValue(DropCommandProperty);
        }
    }
}
