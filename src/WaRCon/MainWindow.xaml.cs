using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.ComponentModel;
using WaRCon;

namespace WaRCon
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Title = ServerController.Tag + Title;

            bool loaded = ConfigStore.Load();
            ConfigStore.Storage.CheckForUpdatesCmd(ConfigStore.Settings.OnlineServiceURL);
            ConfigStore.Storage.RetrieveSettings();
            if (!loaded && ConfigStore.Servers.Count == 0)
                ConfigStore.Servers.Add(new AppSettings { Name = "<default>" });

            SettingsGrid.SelectedObject = ConfigStore.Settings;

            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
#if COD1 || COD2
            bi.StreamSource = ResourceLoader.OpenResource("WaRCon.Resources.cod_warcon.png");
#elif COD4
            bi.StreamSource = ResourceLoader.OpenResource("WaRCon.Resources.cod4_warcon.png");
#elif COD5
            bi.StreamSource = ResourceLoader.OpenResource("WaRCon.Resources.cod5_warcon.png");
#elif COD7
            bi.StreamSource = ResourceLoader.OpenResource("WaRCon.Resources.cod7_warcon.png");
#elif WKA
            bi.StreamSource = ResourceLoader.OpenResource("WaRCon.Resources.wka_warcon.png");
#elif T4
            bi.StreamSource = ResourceLoader.OpenResource("WaRCon.Resources.t4_warcon.png");
#elif IW5
            bi.StreamSource = ResourceLoader.OpenResource("WaRCon.Resources.iw5_warcon.png");
#else
            bi.StreamSource = ResourceLoader.OpenResource("WaRCon.Resources.mw2_warcon.png");
#endif
            bi.EndInit();
            this.Icon = bi;

            int savedServerIndex = ConfigStore.Settings.SelectedController + 1;
            foreach (var server in ConfigStore.Servers)
            {
                CreateNewServerTab(server);
            }

            ServerTabs.SelectedIndex = savedServerIndex;

            int saveTime = ConfigStore.Settings.AutoSaveTime;
            if (saveTime > 0)
            {
                DispatcherTimer dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
                dispatcherTimer.Tick += new EventHandler(autoSaveSettingsCmd);
                dispatcherTimer.Interval = new TimeSpan(0, saveTime, 0);
                dispatcherTimer.Start();
            }
        }

        private void autoSaveSettingsCmd(object sender, EventArgs e)
        {
            try
            {
                ConfigStore.Save();
            }
            catch (Exception) 
            {
                // ignore
            }
        }

        private void CreateNewServerTab(string name, AppSettings settings)
        {
            AppSettings newSettings = settings != null ? (AppSettings)settings.Clone() : new AppSettings();
            newSettings.Name = name;
            ConfigStore.Servers.Add(newSettings);
            CreateNewServerTab(newSettings);
        }

        private void CreateNewServerTab(AppSettings newServerSettings)
        {
            TabItem newServer = new TabItem();
            newServer.Header = newServerSettings.Name;
            newServer.Content = new ServerControl(newServer, newServerSettings);
            newServer.ContextMenu = new ContextMenu();
            MenuItem newServerMenuItem = new MenuItem();
            newServerMenuItem.Header = "<new>";
            newServerMenuItem.Tag = newServer;
            newServerMenuItem.Click += new RoutedEventHandler(addServerMenuItem_Click);
            newServer.ContextMenu.Items.Add(newServerMenuItem);
            MenuItem copyServerMenuItem = new MenuItem();
            copyServerMenuItem.Header = "Copy Server";
            copyServerMenuItem.Tag = newServer;
            copyServerMenuItem.Click += new RoutedEventHandler(copyServerMenuItem_Click);
            newServer.ContextMenu.Items.Add(copyServerMenuItem);
            MenuItem removeServerMenuItem = new MenuItem();
            removeServerMenuItem.Header = "Remove Server";
            removeServerMenuItem.Tag = newServer;
            removeServerMenuItem.Click += new RoutedEventHandler(removeServerMenuItem_Click);
            newServer.ContextMenu.Items.Add(removeServerMenuItem);
            ServerTabs.Items.Insert(ServerTabs.Items.Count - 1, newServer);

            // select the newly added tab, should be second from the end, last is the '+' box
            ServerTabs.SelectedIndex = ServerTabs.Items.Count - 2;
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                TabItem selectedTab = e.AddedItems[0] as TabItem;
                if (selectedTab != null && (string)selectedTab.Header == "+")
                {
                    CreateNewServerTab("<new>", null);
                }
                else if (selectedTab != null && selectedTab.Content is WaRCon.ServerControl)
                {
                    ConfigStore.Settings.SelectedController = ServerTabs.SelectedIndex - 1;
                }
            }
        }

        private void removeServerMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItemSender = sender as MenuItem;
            TabItem tabItem = (TabItem)menuItemSender.Tag;
            ConfigStore.Servers.Remove(((ServerControl)tabItem.Content).Settings);
            ((ServerControl)tabItem.Content).SaveServerSettings();
            if (ServerTabs.SelectedItem == tabItem)
            {
                ServerTabs.SelectedIndex = ServerTabs.SelectedIndex - 1;
            }
            ServerTabs.Items.Remove(tabItem);
            // Removing a tab before the selected one moves its index without a selection event.
            if (ServerTabs.SelectedIndex > 0)
                ConfigStore.Settings.SelectedController = ServerTabs.SelectedIndex - 1;
        }

        private void copyServerMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItemSender = sender as MenuItem;
            TabItem tabItem = (TabItem)menuItemSender.Tag;

            CreateNewServerTab(((string)tabItem.Header + " (copy)"), ((ServerControl)tabItem.Content).Settings);
        }

        private void addServerMenuItem_Click(object sender, RoutedEventArgs e)
        {
            CreateNewServerTab("<new>", null);
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            foreach (TabItem tabItem in ServerTabs.Items)
            {
                ServerControl serverControl = tabItem.Content as ServerControl;
                if (serverControl != null)
                {
                    serverControl.SaveServerSettings();
                }
            }
        }
    }
}
