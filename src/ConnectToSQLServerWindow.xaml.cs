namespace PlantUpdate
{
    using System;
    using System.Configuration;
    using System.Data;
    using System.Net.NetworkInformation;
    using System.Windows;
    using System.Windows.Threading;
    using PlantUpdate.Classes;

    /// <summary>
    /// The program's window. It runs the copy pass on the window's thread, because UpdateDB writes
    /// to tbLastUpdate and tbHistorical directly and calls DoEvents.
    /// </summary>
    public partial class ConnectToSQLServerWindow : Window
    {
        /// <summary>
        /// The open window, for UpdateDB's status and error text.
        /// </summary>
        public static ConnectToSQLServerWindow AppWindow;

        /// <summary>
        /// Copied by UpdateTbl_ID_DT for each module of a machine.
        /// </summary>
        private static readonly string[] Tbl_ID_DT_Tables = { "MachineLog" };

        /// <summary>
        /// Copied by UpdatePlantProd.
        /// </summary>
        private const string PlantProdTable = "Production";

        private readonly DispatcherTimer passTimer = new DispatcherTimer();

        public ConnectToSQLServerWindow()
        {
            InitializeComponent();
            AppWindow = this;
            passTimer.Interval = Properties.Settings.Default.UpdateInterval;
            passTimer.Tick += (sender, e) => RunPass();
        }

        /// <summary>
        /// Lets the window repaint: runs every queued operation of Background priority and above,
        /// rendering included, then returns.
        /// </summary>
        public static void DoEvents()
        {
            Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            RunPass();
        }

        /// <summary>
        /// Copies every machine connection into the plant database once.
        /// </summary>
        private void RunPass()
        {
            // UpdateDB's state is static, so a pass must not start inside another. DoEvents and
            // the error message box both let the timer tick, so it stays stopped for the pass.
            passTimer.Stop();

            ConnectionStringSettingsCollection connections = ConfigurationManager.ConnectionStrings;
            // UpdateDB's per-connection arrays hold 255 entries.
            for (int i = 0; i < connections.Count && i < 255; i++)
            {
                if (connections[i].Name == "PlantDB_ConnStr") continue;

                UpdateDB.ConnectionIdx = (byte)i;
                UpdateDB.ConnectionName = connections[i].Name;
                UpdateDB.UpdateErr[i] = 0;

                if (UpdateDB.OpenPlantConnection() && OpenMachineConnection(connections[i].Name))
                {
                    UpdateDB.GetRemoteMachines(Properties.Settings.Default.MachineType);
                    UpdateDB.AddPlantMachines();
                    // Read after AddPlantMachines, so that the rows it adds come with their
                    // 1/1/1970 LastUpdate.
                    UpdateDB.GetPlantMachines();
                    UpdateDB.UpdatePlantAlarmSeverityDesc();
                    UpdateDB.UpdatePlantAlarmLookup();
                    UpdateDB.UpdatePlantAlarmHist();
                    UpdateDB.UpdateSM_Param();
                    UpdateDB.UpdateSM_History();
                    foreach (DataRow row in UpdateDB.dtRemoteMachine.Rows)
                    {
                        if (Equals(row["ID_S"], UpdateDB.RemoteID_S))
                        {
                            foreach (string table in Tbl_ID_DT_Tables)
                            {
                                UpdateDB.UpdateTbl_ID_DT(table, (byte)row["Module"]);
                            }
                        }
                    }
                    UpdateDB.UpdatePlantProd(PlantProdTable);
                    // Last: it moves the plant LastUpdate that the copies above start from.
                    UpdateDB.UpdatePlantMachine();
                }

                UpdateDB.closeMachineConnection();
                UpdateDB.closePlantConnection();
                // An error that repeats in the next pass is then logged once.
                UpdateDB.UpdateErrMem[i] = UpdateDB.UpdateErr[i];
                UpdateDB.FirstCycleDone[i] = true;
            }

            tbLastUpdate.Text = "Last update " + DateTime.Now.ToString();
            if (!UpdateDB.WindowHiddenOnce)
            {
                WindowState = WindowState.Minimized;
                UpdateDB.WindowHiddenOnce = true;
            }

            passTimer.Start();
        }

        /// <summary>
        /// OpenMachineConnection lets through the exceptions of a name missing from the config and
        /// of a host that Ping cannot resolve; they are reported here, and the pass goes on.
        /// </summary>
        private static bool OpenMachineConnection(string name)
        {
            try
            {
                return UpdateDB.OpenMachineConnection(name);
            }
            catch (PingException ex)
            {
                UpdateDB.E_ExceptionHandler("Problem pinging the host of connection " + name + ".", ex, UpdateDB.ERR_PING);
            }
            catch (Exception ex)
            {
                UpdateDB.E_ExceptionHandler("Problem opening connection " + name + ".", ex, UpdateDB.ERR_OPEN_MACHINE_CONN);
            }
            return false;
        }
    }
}
