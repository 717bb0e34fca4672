/*
 * Shows the installer's third-party licences in a grid. The window binds to an anonymous object
 * whose ViewModel property holds LicensesVM, a click on a row toggles the row details, and a click
 * on a row's hyperlink opens that licence's link.
 */
using ZentaVik.Controls.Controls.SpecialControls.ListComponents;
using MobileConcepts.Helpers;
using WebInstaller.Helpers;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using WebInstaller;

namespace WebInstaller.Views
{
    public partial class LicensesWindow
    {
        public LicensesWindow()
        {
            InitializeComponent();

            DataContext = new { ViewModel = new global::WebInstaller.LicensesWindow.LicensesVM() };

            // The first row is selected later through DelayExecution rather than at once. The null
            // check skips the selection when the grid still has no ItemsSource by then.
            HelperFunctions.DelayExecution(() =>
            {
                if (Data.ItemsSource != null) Data.SelectedIndex = 0;
            }, 500, false, false);
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Data_OnItemMouseClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is CgFlexibleDataGrid dataGrid)
            {
                // Only VisibleWhenSelected turns into Collapsed; Collapsed or any other mode
                // becomes VisibleWhenSelected.
                dataGrid.RowDetailsVisibilityMode = dataGrid.RowDetailsVisibilityMode == DataGridRowDetailsVisibilityMode.VisibleWhenSelected
                    ? DataGridRowDetailsVisibilityMode.Collapsed
                    : DataGridRowDetailsVisibilityMode.VisibleWhenSelected;
            }
        }

        private void Hyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            // The hyperlink's DataContext is its row's ThirdPartyLicense; any other sender or data
            // context does nothing.
            if ((sender as Hyperlink)?.DataContext is global::WebInstaller.LicensesWindow.ThirdPartyLicense license)
                Process.Start(new ProcessStartInfo(license.Link));
        }
    }
}
