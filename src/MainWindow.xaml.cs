/*
 * Drives a WPF window that lists the databases available from the DAO singleton, shows either the
 * tables or the views of the chosen one, and opens a DataWindow for a clicked item. On load it
 * fills the database combo box and then the table list. Changing the database or clicking either
 * check box clears the list and reloads it. Before each DAO query, the selected database name is
 * pushed into DAO with SetDBName, so DAO holds the current database as shared state. Errors in the
 * handlers are caught and appended to the status bar text instead of being thrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using log4net.Config;
using System.IO;
using System.Threading.Tasks;

namespace Teltetia.QuickDataViewer
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Reads log4net settings from a relative path, which is resolved against the process's
            // current directory, and reapplies them whenever that file changes.
            XmlConfigurator.ConfigureAndWatch(new FileInfo("LoggingConfiguration.config"));
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // GetTables must run after GetDatabases because it reads the SelectedItem set
                // there. If no database was found, SelectedItem stays null and GetTables does
                // nothing.
                await GetDatabases();
                await GetTables();
            }
            catch (Exception ex)
            {
                ShowMessageInStatusBar(ex.Message, "Window_Loaded");
            }
        }

        private void ShowMessageInStatusBar(string message, string methodName)
        {
            // The first message replaces the empty text and later ones are appended after a "||"
            // separator. For example, two failures read "GetDatabases: x||  GetTables: y".
            if (tbMessage.Text == string.Empty)
                tbMessage.Text = $"{methodName}: {message}";
            else
                tbMessage.Text += $"||  {methodName}: {message}";
        }

        private async void cbDatabases_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                CleanLstTablesViews();

                if (chkTables.IsChecked == true)
                    await GetTables();

                if (chkViews.IsChecked == true)
                    await GetViews();
            }
            catch (Exception ex)
            {
                ShowMessageInStatusBar(ex.Message, "cbDatabases_SelectionChanged");
            }
        }

        private void CleanLstTablesViews()
        {
            try
            {
                // Guards against being called before the list box exists.
                if (lsTablesViews != null)
                {
                    // ItemsSource is cleared first because WPF throws on Items.Clear while an
                    // ItemsSource is bound.
                    lsTablesViews.ItemsSource = null;
                    lsTablesViews.Items.Clear();
                }
            }
            catch (Exception ex)
            {
                ShowMessageInStatusBar(ex.Message, "CleanLstTables");
            }
        }

        private async Task GetDatabases()
        {
            try
            {
                cbDatabases.ItemsSource = await DAO.Instance.GetDBs();

                // Setting SelectedItem raises cbDatabases_SelectionChanged, which can load the
                // list before Window_Loaded calls GetTables itself.
                if (cbDatabases.Items.Count > 0)
                    cbDatabases.SelectedItem = DAO.Instance.GetDBName();
            }
            catch (Exception ex)
            {
                ShowMessageInStatusBar(ex.Message, "GetDatabases");
            }
        }

        private async Task GetTables()
        {
            try
            {
                if (cbDatabases.SelectedItem != null)
                {
                    // DAO queries the database it currently holds, so the combo box choice is
                    // copied into it first.
                    DAO.Instance.SetDBName(cbDatabases.SelectedItem.ToString());
                    lsTablesViews.ItemsSource = await DAO.Instance.GetTables();
                }
            }
            catch (Exception ex)
            {
                ShowMessageInStatusBar(ex.Message, "GetTables");
            }
        }

        private async Task GetViews()
        {
            try
            {
                if (cbDatabases.SelectedItem != null)
                {
                    DAO.Instance.SetDBName(cbDatabases.SelectedItem.ToString());
                    lsTablesViews.ItemsSource = await DAO.Instance.GetViews();
                }
            }
            catch (Exception ex)
            {
                ShowMessageInStatusBar(ex.Message, "GetViews");
            }
        }

        private async void chkTables_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The two check boxes are kept mutually exclusive, so at most one kind of list is
                // shown. Clicking a box that is already checked unchecks it and leaves the list
                // empty.
                chkViews.IsChecked = false;
                CleanLstTablesViews();

                // The count check skips the query when no databases were loaded.
                if (chkTables.IsChecked == true && cbDatabases.Items.Count > 0)
                    await GetTables();
            }
            catch (Exception ex)
            {
                ShowMessageInStatusBar(ex.Message, "chkTables_Click");
            }
        }

        private async void chkViews_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                chkTables.IsChecked = false;
                CleanLstTablesViews();

                if (chkViews.IsChecked == true && cbDatabases.Items.Count > 0)
                    await GetViews();
            }
            catch (Exception ex)
            {
                ShowMessageInStatusBar(ex.Message, "chkViews_Click");
            }
        }

        private void lsTablesViews_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (lsTablesViews.SelectedItem != null)
                {
                    string selectedTable = (string)lsTablesViews.SelectedItem;
                    // DataWindow is given only the item name, and the database choice travels
                    // through DAO.
                    DAO.Instance.SetDBName(cbDatabases.SelectedItem.ToString());
                    DataWindow window = new DataWindow(selectedTable);
                    window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    window.Show();
                }
            }
            catch (Exception ex)
            {
                ShowMessageInStatusBar(ex.Message, "lsTablesViews_MouseUp");
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Closing the main window ends the whole application, so any open DataWindows close
            // with it.
            Application.Current.Shutdown();
        }
    }
}
