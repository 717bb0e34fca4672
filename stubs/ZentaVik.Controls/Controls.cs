/*
 * Stand-in for the maker's WPF control library ZentaVik.Controls, which is not published. It holds
 * only the controls and members that the installer's windows use, built on the plain WPF controls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZentaVik.Controls.Controls.WindowComponents.AcrylicWindow
{
    public class AcrylicWindow : Window
    {
        /// <summary>
        /// Chooses the window's chrome. The stand-in shows or hides the caption bar and picks the
        /// resize mode; hiding the maximise and close buttons alone is left to the real library.
        /// </summary>
        public void SetWindowDecoration(bool showTitleBar, bool canMinimize, bool canMaximize, bool canClose, bool canResize)
        {
            WindowStyle = showTitleBar ? WindowStyle.SingleBorderWindow : WindowStyle.None;
            ResizeMode = canResize ? ResizeMode.CanResize : canMinimize ? ResizeMode.CanMinimize : ResizeMode.NoResize;
        }
    }
}

namespace ZentaVik.Controls.Controls.StdControls
{
    public class CgButton : Button
    {
    }
}

namespace ZentaVik.Controls.Controls.SpecialControls.ListComponents
{
    public class CgFlexibleDataGrid : DataGrid
    {
        /// <summary>
        /// Raised when a row of the grid is clicked with the left mouse button.
        /// </summary>
        public event MouseButtonEventHandler ItemMouseClick;

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonUp(e);
            if (ContainerFromElement(this, e.OriginalSource as DependencyObject) is DataGridRow)
                ItemMouseClick?.Invoke(this, e);
        }
    }
}
