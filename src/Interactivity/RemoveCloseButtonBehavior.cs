/*
 * A WPF attached behavior that waits for its window to load, then calls EnableMenuItem on that
 * window's system menu. The window handle is read in Loaded because WindowInteropHelper has no
 * native handle before the window has been shown.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Interactivity;

namespace Belvetra.FutonWriter.Interactivity
{
    public class RemoveCloseButtonBehavior : Behavior<Window>
    {
        [DllImport("user32")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, Boolean bRevert);

        [DllImport("user32")]
        private static extern int EnableMenuItem(IntPtr hMenu, UInt32 uIDEnableItem, UInt32 uEnable);

        protected override void OnAttached()
        {
            base.OnAttached();
            this.AssociatedObject.Loaded += new RoutedEventHandler(AssociatedObject_Loaded);
        }

        protected override void OnDetaching()
        {
            this.AssociatedObject.Loaded -= new RoutedEventHandler(AssociatedObject_Loaded);
            base.OnDetaching();
        }

        void AssociatedObject_Loaded(object sender, EventArgs e)
        {
            // Passing false to GetSystemMenu returns the window's current system menu rather than
            // resetting it.
            EnableMenuItem(GetSystemMenu(new WindowInteropHelper(this.AssociatedObject).Handle, false),
                61536u,
                1);
        }
    }
}
