/*
 * Shows one table or view's rows in a grid. The constructor keeps the name, the Loaded handler
 * awaits GetData, which asks DAO.Instance for a DataTable and binds its view to grdData. Any
 * exceptions are shown as text in tbMessage rather than rethrown.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;

namespace Teltetia.QuickDataViewer {
    public partial class DataWindow : Window {
        private string tvName = string.Empty;

        public DataWindow() {
            InitializeComponent();
        }

        public DataWindow(string tableViewName) {
            InitializeComponent();
            // A null or empty name leaves tvName empty and keeps the window's default title.
            if (!string.IsNullOrEmpty(tableViewName)) {
                tvName = tableViewName;
                Title = tableViewName;
            }
        }

        async private void Window_Loaded(object sender, RoutedEventArgs e) {
            try {
                await GetData();
            } catch (Exception ex) {
                ShowMessageInStatusBar(ex.Message);
            }
        }

        async private Task GetData() {
            try {
                DataTable tbl = await DAO.Instance.GetDataFromTable(tvName);
                grdData.ItemsSource = tbl.AsDataView();
            } catch (Exception ex) {
                ShowMessageInStatusBar(ex.Message);
            }
        }

        private void ShowMessageInStatusBar(string message) {
            const string ERROR = "Error";

            if (tbMessage.Text == string.Empty) {
                tbMessage.Text = string.Format("{0}: {1}", ERROR, message);
            } else {
                // Later errors are appended after a "||" separator, so earlier messages stay
                // visible.
                tbMessage.Text += string.Format("||  {0}: {1}", ERROR, message);
            }
        }
    }
}
