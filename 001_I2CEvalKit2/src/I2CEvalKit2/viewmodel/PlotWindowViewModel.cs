/*
 * Registers pump and plot view models in static lists indexed by id, and drives a plot window
 * showing one pump and optionally a second. A plot window takes its pump from
 * VeiwModelAnchor.PumpVeiws by id, so that pump must be registered first; its timer re-announces
 * ConnectedPorts each second, and the getter rebuilds the second-pump choices from the registry.
 * Each series has a WhichPlotHanndler saying whether it is shown and on which of two Y axes.
 * Broadcasts from the main window loop over the registry and skip removed entries.
 */
using I2CEvalKit2.model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace I2CEvalKit2.viewmodel
{
    public static class VeiwModelAnchor
    {
        public static int Current_Focus;
        /// <summary>
        /// Removed entries are set to null rather than taken out, so each id stays equal to its
        /// list index; every loop must skip nulls.
        /// </summary>
        public static List<AdvancedControlViewModel> PumpVeiws = new List<AdvancedControlViewModel>();
        public static List<PlotWindowViewModel> PlotWindows = new List<PlotWindowViewModel>();
        public static int getAdvancedControlViewModel() { 
            // The id is the next index, e.g. with three entries the new one gets 3 and sits at
            // PumpVeiws[3].
            int id = PumpVeiws.Count;
            AdvancedControlViewModel vm = new AdvancedControlViewModel(id);
            PumpVeiws.Add(vm); return id; 
        }
        public static int getPlotWindowViewModel(int controlID)
        {
            PlotWindowViewModel vm = new PlotWindowViewModel(controlID);
            PlotWindows.Add(vm);
            // Returns the index just added, the key later passed to removePlotWindowVeiwModel.
            return PlotWindows.Count() - 1;
        }
        public static void removeVeiwModel(int id) { PumpVeiws[id] = null; }
        /// <summary>
        /// Stops the refresh timer before the slot is nulled; for a slot already null, ?. skips the
        /// Dispose.
        /// </summary>
        public static void removePlotWindowVeiwModel(int id) { PlotWindows[id]?.timer.Dispose(); PlotWindows[id] = null; }

        public static void stop_all(object dummy)
        {
            foreach (var item in PumpVeiws)
            {
                if(item!=null)
                    item.stop_this();
            }
        }


        public static void log_all(bool isStartLogging, string saveFolder)
        {
            foreach (var item in PumpVeiws)
            {
                // Only entries whose get_reader() is not -1 take part.
                if(item!=null && item.get_reader()!=-1)
                {
                    // Starting touches only entries not yet logging and stopping only those
                    // logging, so repeated clicks leave running logs alone; e.g. a start with one
                    // pump already logging gives that pump no new folder.
                    if (!item.loggingEnabled & isStartLogging)
                    {
                        item.SaveFolder = saveFolder;
                        item.SaveFolderSelected = true;
                        item.startLogging();
                    }
                    else if (item.loggingEnabled && !isStartLogging)
                    {
                        item.stopAndSaveLoggedValues();
                    }
                }
            }
        }

        public static void broadcast_plot_time_selection(int value)
        {
            foreach (var item in PumpVeiws)
            {
                if (item != null)
                {
                    item.PlotTimeSelectionBroadcast = value;
                }
            }
        }

        public static void broadcast_plot_enabled(bool value)
        {
            foreach (var item in PumpVeiws)
            {
                if (item != null)
                {
                    item.PlotEnabledBroadcast = value;
                }
            }
        }
    }

    public class PlotWindowViewModel : ObservableObject
    {
        private AdvancedControlViewModel pumpHandle;
        public AdvancedControlViewModel PumpHandle {  get => pumpHandle; private set { pumpHandle = value; RaisePropertyChangedEvent(nameof(PumpHandle)); } }


        private bool isSecondPumpConnected;

        private AdvancedControlViewModel pumpHandleB;
        public AdvancedControlViewModel PumpHandleB { get => pumpHandleB; private set { pumpHandleB = value; RaisePropertyChangedEvent(nameof(PumpHandleB)); } }

        /// <summary>
        /// Refreshes the port list each second; it fires on a pool thread, not the UI thread. It is
        /// disposed when the view model leaves the registry.
        /// </summary>
        internal System.Timers.Timer timer = new System.Timers.Timer(1000);

        public WhichPlotHanndler PowerPlotHandler { get; set; }
        public WhichPlotHanndler VoltagePlotHandler { get; set; }
        public WhichPlotHanndler CurrentPlotHandler { get; set; }
        public WhichPlotHanndler FrequencyPlotHandler { get; set; }
        public WhichPlotHanndler PotentiometerPlotHandler { get; set; }
        public WhichPlotHanndler PressurePlotHandler { get; set; }
        public WhichPlotHanndler AnalogPlotHandler { get; set; }
        public WhichPlotHanndler FlowPlotHandler { get; set; }

        public bool IsSecondPumpConnected { get => isSecondPumpConnected; private set { isSecondPumpConnected = value; RaisePropertyChangedEvent("IsSecondPumpConnected"); ; } }

        public WhichPlotHanndler PowerPlotHandlerB { get; set; }
        public WhichPlotHanndler VoltagePlotHandlerB { get; set; }
        public WhichPlotHanndler CurrentPlotHandlerB { get; set; }
        public WhichPlotHanndler FrequencyPlotHandlerB { get; set; }
        public WhichPlotHanndler PotentiometerPlotHandlerB { get; set; }
        public WhichPlotHanndler PressurePlotHandlerB { get; set; }
        public WhichPlotHanndler AnalogPlotHandlerB { get; set; }
        public WhichPlotHanndler FlowPlotHandlerB { get; set; }

        public ICommand CollapseToggle { get; private set; }

        private int AdvancedControlID = -1;
        private int AdvancedControlIDB = -1;

        private bool collapse = false;

        public bool Collapse { get => collapse; set { collapse = value; RaisePropertyChangedEvent(nameof(Collapse)); RaisePropertyChangedEvent(nameof(CollapseVis)); } }
        /// <summary>
        /// Derived from collapse; the empty setter discards writes, and the Collapse setter
        /// announces this property.
        /// </summary>
        public Visibility CollapseVis { get => collapse ? Visibility.Collapsed : Visibility.Visible; private set { } }
        /// <summary>
        /// Kept list returned by ConnectedPorts, so a bound box holds one collection while entries
        /// are added and removed.
        /// </summary>
        private ObservableCollection<AdvancedControlViewModel> connectedPorts = new ObservableCollection<AdvancedControlViewModel>();

        private AdvancedControlViewModel selectedPortB;


        public PlotWindowViewModel(int pumpHandleID)
        {
            Collapse= false;
            CollapseToggle = new DelegateCommand(toggleCollapse);
            AdvancedControlID = pumpHandleID;
            // Throws if the id is out of range and leaves a null handle if that pump was removed.
            PumpHandle = VeiwModelAnchor.PumpVeiws[AdvancedControlID];
            // So the first pump starts with power on axis A and pressure on axis B, and the second
            // pump with every series hidden.
            PowerPlotHandler = new WhichPlotHanndler(1);
            VoltagePlotHandler = new WhichPlotHanndler(0);
            CurrentPlotHandler = new WhichPlotHanndler(0);
            FrequencyPlotHandler = new WhichPlotHanndler(0);
            PotentiometerPlotHandler = new WhichPlotHanndler(0);
            PressurePlotHandler = new WhichPlotHanndler(2);
            AnalogPlotHandler = new WhichPlotHanndler(0);
            FlowPlotHandler = new WhichPlotHanndler(0);

            PowerPlotHandlerB = new WhichPlotHanndler(0);
            VoltagePlotHandlerB = new WhichPlotHanndler(0);
            CurrentPlotHandlerB = new WhichPlotHanndler(0);
            FrequencyPlotHandlerB = new WhichPlotHanndler(0);
            PotentiometerPlotHandlerB = new WhichPlotHanndler(0);
            PressurePlotHandlerB = new WhichPlotHanndler(0);
            AnalogPlotHandlerB = new WhichPlotHanndler(0);
            FlowPlotHandlerB = new WhichPlotHanndler(0);
            timer.Elapsed += delegate
            {
                // Binding re-reads the getter, which syncs the kept list with the registry.
                RaisePropertyChangedEvent("ConnectedPorts");
            };
            timer.Start();
        }

        private void toggleCollapse(object dummy)
        {
            Collapse= !Collapse;
        }

        public AdvancedControlViewModel SelectedPortB
        {
            get => selectedPortB;
            set
            {
                // Choosing the placeholder drops the second pump and hides all its series; any
                // other entry becomes handle B.
                if (value is PlotDisconnected)
                {
                    PumpHandleB = null;
                    selectedPortB = value;
                    IsSecondPumpConnected = false;
                    RaisePropertyChangedEvent("SelectedPortB");
                    resetB();
                }
                else
                {
                    selectedPortB = value; PumpHandleB = value; IsSecondPumpConnected = true; RaisePropertyChangedEvent("SelectedPortB");
                }
                
            }
        }
        public ObservableCollection<AdvancedControlViewModel> ConnectedPorts
        {
            get
            {
                // This local shadows the field: it is the fresh snapshot, while
                // this.connectedPorts is the kept list.
                ObservableCollection <AdvancedControlViewModel> connectedPorts = new ObservableCollection<AdvancedControlViewModel>();
                // Always first; a new placeholder is built each call but joins the kept list only
                // when none named Disconnected is there.
                connectedPorts.Add(new PlotDisconnected());
                foreach (var item in VeiwModelAnchor.PumpVeiws)
                {
                    // Leaves out removed pumps, tabs still named "New Tab" and this window's own
                    // pump.
                    if (item!=null && item.TabName != "New Tab" && item.ID!= AdvancedControlID)
                    {
                        connectedPorts.Add(item);
                    }
                }

                // Entries are matched by TabName, not by reference, so two pumps with the same
                // TabName show as one.
                foreach (var item in connectedPorts)
                {
                    bool found = false;
                    foreach (var item2 in this.connectedPorts)
                    {
                        found = found || item.TabName == item2.TabName;
                    }

                    if (!found)
                    {
                        this.connectedPorts.Add(item);
                    }
                }

                // ToList copies the list so items can be removed while looping. Example: kept
                // [Disconnected, P1] and snapshot [Disconnected, P2] add P2 and then remove P1,
                // giving [Disconnected, P2].
                foreach (var item in this.connectedPorts.ToList())
                {
                    bool found = false;
                    foreach (var item2 in connectedPorts)
                    {
                        found = found || item.TabName == item2.TabName;
                    }

                    if (!found)
                    {
                        this.connectedPorts.Remove(item);
                    }
                }


                return this.connectedPorts;
            }
            set
            {

            }
        }

        private void resetB()
        {
            PowerPlotHandlerB.Clear();
            VoltagePlotHandlerB.Clear();
            CurrentPlotHandlerB.Clear();
            FrequencyPlotHandlerB.Clear();
            PotentiometerPlotHandlerB.Clear();
            PressurePlotHandlerB.Clear();
            AnalogPlotHandlerB.Clear();
            FlowPlotHandlerB.Clear();
        }
    }

    /// <summary>
    /// Holds a series' shown flag and axis side. A and B act as exclusive checkboxes: A is true
    /// only when shown on side A, B only when shown on side B, and both are false when hidden;
    /// scalesYAt gives the axis index, 0 for A and 1 for B.
    /// </summary>
    public class WhichPlotHanndler : ObservableObject
    {
        private bool visiable = false;
        /// <summary>
        /// Hidden, not Collapsed, so a hidden plot keeps its layout space.
        /// </summary>
        public Visibility Visiable { get => visiable ? Visibility.Visible : Visibility.Hidden; set { visiable = (value == Visibility.Visible); RaisePropertyChangedEvent(nameof(Visiable)); } }

        private bool isA;

        public string Arrow { get => IsA ? "<<" : ">>"; }
        public bool IsA { get=> isA;
            // Announces scalesYAt and Arrow but not A or B; the A and B setters announce those
            // themselves.
            set { isA = value; RaisePropertyChangedEvent(nameof(scalesYAt)); RaisePropertyChangedEvent(nameof(Arrow)); } }
        /// <summary>
        /// Any value other than 0 selects side B.
        /// </summary>
        public int scalesYAt { get => isA ? 0 : 1; set { isA = (value == 0); RaisePropertyChangedEvent(nameof(scalesYAt)); RaisePropertyChangedEvent(nameof(Arrow)); } }

        public bool A
        {
            get => IsA && visiable;
            set
            {
                if (value)
                {
                    IsA = true;
                    Visiable = Visibility.Visible;
                }
                else if (isA)
                {
                    Visiable = Visibility.Hidden;
                }
                RaisePropertyChangedEvent(nameof(A));
                RaisePropertyChangedEvent(nameof(B));
            }
        }

        public bool B
        {
            get => !IsA && visiable;
            set
            {
                if (value)
                {
                    IsA = false;
                    Visiable = Visibility.Visible;
                }
                else if (!IsA)
                {
                    Visiable = Visibility.Hidden;
                }
                RaisePropertyChangedEvent(nameof(A));
                RaisePropertyChangedEvent(nameof(B));
            }
        }

        /// <summary>
        /// Trace: A = false hides the series if it is on A, then B = false hides it if it is on B,
        /// so it ends hidden and keeps its side.
        /// </summary>
        public void Clear() { A = false; B = false; }

        public WhichPlotHanndler(int mode) 
        {
            // Mode 1 means shown on A, mode 2 shown on B, and any other value hidden on A.
            if (mode == 1) { visiable = true; isA = true; }
            else if (mode == 2) { visiable = true; isA = false; }
            else { visiable = false; isA = true; } 
        }

    }
}
