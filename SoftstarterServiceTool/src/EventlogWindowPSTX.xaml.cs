using Common;
using System;
using System.Windows;
using System.Windows.Controls;
using AvalonDock;
using SoftstarterBL;
using SoftstarterServiceTool.ViewModel;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.IO;
using System.Xml;
using System.Windows.Media;
using System.ComponentModel;
using SoftstarterServiceTool.Properties;
using System.Collections.Generic;
using System.Windows.Data;

namespace SoftstarterServiceTool
{
    public partial class EventlogWindowPSTX : DockableContent
    {
        #region Fields

        private EventLoggerPSTX objEventLoggerPSTX;
        private ObservableCollection<EventlogPSTXObject> eventCollectionPSTX;
        private ICollectionView eventView;
        private const int MAX_DATAGRID_ITEMS = 500;

        private Dictionary<string, bool?> expandStates = new Dictionary<string, bool?>();

        #endregion Fields

        #region Properties

        public static string OnlineWindowTitle
        {
            get { return "Event Log"; }
        }

        #endregion Properties

        #region Constructor

        public EventlogWindowPSTX()
        {
            InitializeComponent();

            // Set Header Lable
            this.tbHeader.Text = "Event Log - Online";
            Tag = "Online";
            this.Title = "Online";

            // When false, closing removes the content instead of hiding it;
            // DockableContent_Closing blocks that for the online window.
            HideOnClose = false;

            DockableStyle = (DockableStyle.Document | DockableStyle.Floating | DockableStyle.LeftBorder | DockableStyle.RightBorder | DockableStyle.TopBorder | DockableStyle.BottomBorder);

            //Register to the event to receive notifications
            MainWindow.DeviceChangeEvent += OnDeviceChange;

            // Create eventlogPSTXObject ObservableCollection 
            eventCollectionPSTX = new ObservableCollection<EventlogPSTXObject>();

            // A failure while loading at construction is only logged, so the window still opens
            // with an empty grid.
            try
            {
                //Insert Data
                if (StaticClass.DeviceOnlineFlag)
                {
                    FillEventlog(false);
                }
            }
            catch (Exception ex)
            {
                //Log the error.
                ErrorHandler.LogError(ex, false);
            }

            // The new-event subscription happens after the first fill, and only when the business
            // layer exposes a logger.
            this.objEventLoggerPSTX = BLInterface.Instance.EvntLoggerPSTX;

            if (this.objEventLoggerPSTX != null)
            {
                this.objEventLoggerPSTX.OnNewEventHandler += OnNewEvent;
            }
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Fills the eventlog list
        /// </summary>
        private void FillEventlog(bool refresh)
        {
            List<ObsaRia.EventPSTX> eventList = new List<ObsaRia.EventPSTX>();
            try
            {
                BLInterface.Instance.CommunicationMgr.EventCollectionPSTX.GetEventLog(ref eventList);
                if (this.eventCollectionPSTX.Count > 0)
                {
                    //clear all the collection
                    this.eventCollectionPSTX.Clear();
                }

                for (int i = 0; i < eventList.Count; i++)
                {
                    EventlogPSTXObject eventObj = new EventlogPSTXObject(eventList[i].EventID);

                    eventObj.EventCodeText = eventList[i].EventIDText;
                    eventObj.EventCodeName = eventList[i].EventName;
                    eventObj.EventType = eventList[i].Type;
                    eventObj.EventTypeText = eventList[i].EventTypeText;
                    eventObj.EventLogCategory = eventList[i].EventLogCategory;
                    // The group key puts the numeric category ID before the name, so the ascending
                    // sort orders groups by ID text. For example, ID 2 and category "Fault" give
                    // "2 - Fault". IDs are compared as strings, so "10 - ..." sorts before "2 -
                    // ...".
                    eventObj.EventSortCategory = eventList[i].EventLogCategoryID.ToString() + " - " + eventList[i].EventLogCategory;

                    // TimeStamp is taken as a count of .NET ticks, not as seconds or a Unix time.
                    DateTime date = new DateTime(eventList[i].TimeStamp);
                    eventObj.DateTime = date;
                    eventObj.Description = eventList[i].Description;
                    eventObj.EventCount = eventList[i].EventCount;
                    eventObj.EventAddInfo = eventList[i].EventAddInfo;

                    // Inserting at index 0 reverses the order returned by GetEventLog in the
                    // underlying collection. What is shown is still decided by the view's sort
                    // descriptions.
                    this.eventCollectionPSTX.Insert(0, eventObj);
                }

                //Grouping
                this.eventView = System.Windows.Data.CollectionViewSource.GetDefaultView(this.eventCollectionPSTX);

                // Insert this sort ONLY if this is not a refresh (i.e. load)
                // This means if we have manually sorted it doesn't get done on the next refresh
                if (!refresh)
                {
                    // Group and sort descriptions are only added on the first load. The default
                    // view belongs to the same collection instance on every refresh, so adding
                    // them again would stack duplicates and would undo a sort the user picked.
                    PropertyGroupDescription groupDescription = new PropertyGroupDescription("EventSortCategory");
                    this.eventView.GroupDescriptions.Add(groupDescription);

                    SortDescription sortDescription = new SortDescription("EventSortCategory", ListSortDirection.Ascending);
                    this.eventView.SortDescriptions.Add(sortDescription);

                    sortDescription = new SortDescription("DateTime", ListSortDirection.Descending);
                    this.eventView.SortDescriptions.Add(sortDescription);

                    sortDescription = new SortDescription("EventCount", ListSortDirection.Descending);
                    this.eventView.SortDescriptions.Add(sortDescription);
                }
                // Setting DataContext to the view connects it to the grid through
                // ItemsSource="{Binding}".
                this.dgEventlogPSTX.DataContext = this.eventView;
            }
            catch (Exception ex)
            {
                //Log the error.
                ErrorHandler.LogError(ex, false);
            }
        }

        private void OnNewEvent()
        {
            List<ObsaRia.EventPSTX> eventList = new List<ObsaRia.EventPSTX>();
            BLInterface.Instance.CommunicationMgr.EventCollectionPSTX.GetUnreadEventList(ref eventList);
            for (int i = 0; i < eventList.Count; i++)
            {
                // Capped at MAX_DATAGRID_ITEMS. New events go in at index 0, so the last index
                // holds the entry that has been in the collection longest, and it is removed to
                // make room. The check runs before each insert, so the count never passes 500
                // here. The removal, like the insert below, is made on the dispatcher thread.
                if (this.eventCollectionPSTX.Count == MAX_DATAGRID_ITEMS)
                {
                    this.Dispatcher.Invoke(new Action(() => this.eventCollectionPSTX.RemoveAt((this.eventCollectionPSTX.Count - 1))));
                }

                EventlogPSTXObject eventObj = new EventlogPSTXObject(eventList[i].EventID);
                eventObj.EventCodeText = eventList[i].EventIDText;
                eventObj.EventCodeName = eventList[i].EventName;
                eventObj.EventType = eventList[i].Type;
                eventObj.EventTypeText = eventList[i].EventTypeText;
                eventObj.EventLogCategory = eventList[i].EventLogCategory;
                eventObj.EventSortCategory = eventList[i].EventLogCategoryID.ToString() + " - " + eventList[i].EventLogCategory;

                DateTime date = new DateTime(eventList[i].TimeStamp);
                eventObj.DateTime = date;
                eventObj.Description = eventList[i].Description;
                eventObj.EventCount = eventList[i].EventCount;
                eventObj.EventAddInfo = eventList[i].EventAddInfo;

                // This handler may run off the UI thread, and an ObservableCollection bound to the
                // grid has to be changed on the dispatcher thread. Invoke is synchronous, so
                // events are inserted in the order the list returns them.
                this.Dispatcher.Invoke(new Action(
                    delegate()
                        {
                            this.eventCollectionPSTX.Insert(0, eventObj);
                        }));
            }
            BLInterface.Instance.CommunicationMgr.EventCollection.ClearUnreadEventsList();
        }

        /// <summary>
        /// Handler for Device Change Event
        /// </summary>
        private void OnDeviceChange(object sender, DeviceChangeEventArgs e)
        {
            try
            {
                // Going online reloads with refresh set to true, which keeps the existing grouping
                // and any user sort. Going offline empties the grid.
                if (e.Online)
                {
                    // Get Events
                    FillEventlog(true);
                    // Force UI Layout Update
                    this.dgEventlogPSTX.UpdateLayout();
                }
                else
                {
                    if (this.eventCollectionPSTX.Count > 0)
                    {
                        //clear all the collection
                        this.eventCollectionPSTX.Clear();
                    }
                    // Force UI Layout Update
                    this.dgEventlogPSTX.UpdateLayout();
                }
            }
            catch (Exception ex)
            {
                //Log the error.
                ErrorHandler.LogError(ex, false);
            }
        }

        /// <summary>
        /// Save the eventlogPSTX to file.
        /// </summary>
        /// <param name="filePath">File path and file name to save as</param>
        /// <returns>Return true if save was successful otherwise false.</returns>
        public bool Save(string filePath)
        {
            // Returns false and logs the error instead of throwing, for example when the path
            // cannot be written.
            try
            {
                Serialize(filePath);
            }
            catch (Exception ex)
            {
                // Log the error.
                ErrorHandler.LogError(ex, false);
                return false;
            }
            return true;
        }

        public void Save()
        {
            // Display Save file Dialog
            using (System.Windows.Forms.SaveFileDialog saveDlg = new System.Windows.Forms.SaveFileDialog())
            {
                saveDlg.InitialDirectory = Settings.Default.DefaultFilesSavePath;
                saveDlg.Filter = "Softstarter EventLogger Files (*.xml)|*.xml";
                saveDlg.DefaultExt = "xml";
                saveDlg.Title = "Save EventLogger";
                // A timestamp goes in the suggested file name, so saves made in different minutes
                // do not share a default name.
                if (StaticClass.GetDeviceNameAndID() != string.Empty)
                    saveDlg.FileName = StaticClass.GetDeviceNameAndID() + " Event log " + DateTime.Now.ToLocalTime().ToString("ddMMMyyyy HHmm", System.Globalization.CultureInfo.CurrentCulture);
                else
                    saveDlg.FileName = "PSTX Event log " + DateTime.Now.ToLocalTime().ToString("ddMMMyyyy HHmm", System.Globalization.CultureInfo.CurrentCulture);


                // Any result other than Cancel, including closing the dialog, goes on to write the
                // file.
                if (saveDlg.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
                {
                    // User canceled save - return
                    return;
                }

                Serialize(saveDlg.FileName);
            }
        }

        /// <summary>
        /// Perform serializing to a file
        /// </summary>
        /// <param name="fileName">File path and file name</param>
        private void Serialize(string fileName)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ObservableCollection<EventlogPSTXObject>));
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            // The stylesheet instruction has to be written before the root element, or it will not
            // apply to the document.
            XmlWriter writer = XmlWriter.Create(fileName, settings);

            // Create the xml-stylesheet processing instruction and pass it to the XML document as a child of the root node.
            string stylesheet = string.Format("type='text/xsl' href='{0}'", AppDomain.CurrentDomain.BaseDirectory + "StyleSheets\\EventLoggerStyleSheetPSTX.xsl");
            writer.WriteProcessingInstruction("xml-stylesheet", stylesheet);

            // Write root node
            writer.WriteStartElement("EventLoggerPSTX");
            // Write event logger summary
            writer.WriteAttributeString("Title", "Event Log Report");
            writer.WriteAttributeString("DeviceName", StaticClass.GetDeviceNameAndID());
            writer.WriteAttributeString("DateTime", DateTime.Now.ToString("HH:mm dddd dd/MMMM/yyyy"));
            writer.WriteAttributeString("ToolVersion", StaticClass.AssemblyVersion);

            // Serialize content
            serializer.Serialize(writer, this.eventCollectionPSTX);
            // Write end of root node
            writer.WriteEndElement();
            // Close and save.
            writer.Close();
        }

        /// <summary>
        /// Clear all eventlogPSTXs from eventlogPSTX collection
        /// </summary>
        public void Clear()
        {
            // Local rows are removed only after the device reports that its log was cleared.
            if (BLInterface.Instance.EvntLogger.ClearEventLog())
            {
                if (this.eventCollectionPSTX.Count > 0)
                {
                    //clear all the collection
                    this.eventCollectionPSTX.Clear();
                }
            }
        }

        #endregion Methods

        #region Event Handlers

        /// <summary>
        /// Group containers are regenerated when the view regroups or refreshes. This puts back the
        /// expanded state saved for the group's name, and groups with no saved state keep the
        /// template default, which is expanded.
        /// </summary>
        private void grid_Expander_Loaded(object sender, RoutedEventArgs e)
        {
            Grid gridExpander = (Grid)sender;
            String strName = (gridExpander.DataContext as CollectionViewGroup).Name.ToString();
            if (expandStates.ContainsKey(strName))
            {
                Expander expander = gridExpander.FindName("expanderControl") as Expander;

                if (expander != null)
                {
                    if (expandStates[strName] == true)
                    {
                        expander.IsExpanded = true;
                    }
                    else if (expandStates[strName] == false)
                    {
                        expander.IsExpanded = false;
                    }
                }
            }
        }

        private void expander_Collapsed(System.Object sender, RoutedEventArgs e)
        {
            Expander expander = (Expander)sender;
            string key = ((CollectionViewGroup)expander.DataContext).Name.ToString();
            // The state is keyed by group name, so it carries over to new containers for the same
            // category after a refresh.
            expandStates[key] = expander.IsExpanded;
        }

        private void expander_Expanded(System.Object sender, RoutedEventArgs e)
        {
            Expander expander = (Expander)sender;
            string key = ((CollectionViewGroup)expander.DataContext).Name.ToString();
            expandStates[key] = expander.IsExpanded;
        }

        private void DockableContent_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Prevent users from closing the "online" event window
            if ((string)this.Tag == "Online")
            {
                e.Cancel = true;
            }
        }

        private void btnRefreshLog_Click(object sender, RoutedEventArgs e)
        {
            // The grid is reloaded only when fetching unread events returns SUCCESS; otherwise nothing
            // happens.
            if (BLInterface.Instance.CommunicationMgr.GetUnreadEvent() == Common.Result.SUCCESS)
            {
                FillEventlog(true);
                // Force UI Layout Update
                this.dgEventlogPSTX.UpdateLayout();
            }
        }

        private void btnExpandAll_Click(object sender, RoutedEventArgs e)
        {
            // The DataContext is set to the default view of an ObservableCollection, which WPF
            // provides as a ListCollectionView, so this cast depends on FillEventlog having
            // already run.
            ListCollectionView listCollectionView = (ListCollectionView)dgEventlogPSTX.DataContext;
            Boolean toggleState = false;
            Boolean toggleFirst = true;
            try
            {
                for (int i = 0, count = listCollectionView.Groups.Count; i < count; i++)
                {
                    CollectionViewGroup group = (CollectionViewGroup)listCollectionView.Groups[i];
                    // ContainerFromItem returns null for groups with no container generated yet.
                    // GetDescendantByType then returns null, the property access throws, and the
                    // catch below ends the loop for the groups that are left.
                    Expander expander = (Expander)GetDescendantByType((GroupItem)dgEventlogPSTX.ItemContainerGenerator.ContainerFromItem(group), typeof(Expander));
                    // Every group is set to the opposite of the first group's state, so mixed
                    // states all end up the same after one click.
                    if (toggleFirst == true)
                    {
                        // Find the current state
                        toggleState = expander.IsExpanded;
                        // Invert it for toggling all
                        expander.IsExpanded = !toggleState;
                        toggleFirst = false;
                    }
                    else
                    {
                        // Use the first groups state to toggle the current group state
                        expander.IsExpanded = !toggleState;
                    }
                }
            }
            catch (Exception ex)
            {
                //Log the error.
                ErrorHandler.LogError(ex, false);
            }
            // Force UI Layout Update
            this.dgEventlogPSTX.UpdateLayout();
        }

        /// <summary>
        /// Depth-first search that returns the first visual whose exact type matches; subclasses do
        /// not match. ApplyTemplate makes sure a templated element has built its children before
        /// they are listed.
        /// </summary>
        static Visual GetDescendantByType(Visual element, Type type)
        {
            if (element == null) return null;
            if (element.GetType() == type) return element;
            Visual foundElement = null;
            if (element is FrameworkElement)
            {
                (element as FrameworkElement).ApplyTemplate();
            }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                Visual visual = VisualTreeHelper.GetChild(element, i) as Visual;
                foundElement = GetDescendantByType(visual, type);
                if (foundElement != null)
                    break;
            }
            return foundElement;
        }

        private void dgEventlogPSTX_onSort(object sender, DataGridSortingEventArgs e)
        {
            DataGrid dg = sender as DataGrid;
            this.eventView = System.Windows.Data.CollectionViewSource.GetDefaultView(dg.ItemsSource);
            ListSortDirection direction = ListSortDirection.Ascending;
            // For the time column set direction default to Descending to match DataGrid behavior
            if (e.Column.SortMemberPath == "DateTime")
            {
                direction = ListSortDirection.Descending;
            }

            //Toggle sorting direction for current column
            foreach (SortDescription currColumnSort in eventView.SortDescriptions)
            {
                if (currColumnSort.PropertyName == e.Column.SortMemberPath)
                {
                    // Ternary operator: If direction == desc then direction = Ascending, else direction = Descending
                    direction = (currColumnSort.Direction == ListSortDirection.Descending) ? ListSortDirection.Ascending : ListSortDirection.Descending;
                    break;
                }
            }

            //Clear current sort descriptions
            this.eventView.SortDescriptions.Clear();

            // Always insert this sort as we want to enable collapsing of groups for all sort criteria - do not sort on group
            if (e.Column.SortMemberPath != "EventSortCategory")
            {
                SortDescription eventCategorySortDescription = new SortDescription("EventSortCategory", ListSortDirection.Ascending);
                this.eventView.SortDescriptions.Add(eventCategorySortDescription);
            }

            // Sort using the current column paths
            SortDescription sortDescription = new SortDescription(e.Column.SortMemberPath, direction);
            this.eventView.SortDescriptions.Add(sortDescription);

            // Sort with the Event count if User has sorted on time - this will sort identical events (Date/Count) in a nice order
            if (e.Column.SortMemberPath == "DateTime")
            {
                sortDescription = new SortDescription("EventCount", direction);
                this.eventView.SortDescriptions.Add(sortDescription);
            }
            // Marking the event handled stops the DataGrid's own sorting, which would otherwise
            // replace these sort descriptions.
            e.Handled = true;
        }

        #endregion Event Handlers
    }
}
