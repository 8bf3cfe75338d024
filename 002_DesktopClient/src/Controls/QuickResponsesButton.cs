/*
 * A MenuButton that differs only by taking its default style from its own type key.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using DesktopClient.Logic;
using DesktopClient.Model;
using System.Windows.Controls.Primitives;


namespace DesktopClient.Controls
{
    public class QuickResponsesButton : MenuButton
    {
        public QuickResponsesButton()
        {
            DefaultStyleKey = typeof(QuickResponsesButton);
        }
    }
}
