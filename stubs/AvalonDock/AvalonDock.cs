// Stand-in for AvalonDock, the docking library that hosts the program's panes (assembly
// "AvalonDock", which the XAML names in xmlns:ad="clr-namespace:AvalonDock;assembly=AvalonDock").
// It does no docking: a DockingManager is a plain ContentControl that hosts a DocumentPane, the
// DocumentPane is a TabControl that holds the panes as its tabs, and a DockableContent is one tab
// (a TabItem, so a ContentControl) with the members the windows set and read: Title, HideOnClose,
// DockableStyle, IsActiveContent and the Closing event. Close() does what a tab's close button
// does: it raises Closing and, unless a handler cancels, removes the pane.
using System;
using System.ComponentModel;
using System.Windows.Controls;

namespace AvalonDock
{
    /// <summary>
    /// Where a pane may be docked. The windows set either All or the six single places or'ed
    /// together, and one of them writes that sum as 63, so the six places are the bits 1 to 32.
    /// </summary>
    [Flags]
    public enum DockableStyle
    {
        Document = 1,
        Floating = 2,
        LeftBorder = 4,
        RightBorder = 8,
        TopBorder = 16,
        BottomBorder = 32,
        All = Document | Floating | LeftBorder | RightBorder | TopBorder | BottomBorder
    }

    /// <summary>
    /// One pane. Its Title is the tab's header.
    /// </summary>
    public class DockableContent : TabItem
    {
        /// <summary>
        /// Raised by Close before the pane goes; setting Cancel keeps it.
        /// </summary>
        public event CancelEventHandler Closing;

        public string Title
        {
            get { return Header as string; }
            set { Header = value; }
        }

        /// <summary>
        /// The windows set it false: Close removes the pane.
        /// </summary>
        public bool HideOnClose { get; set; }

        public DockableStyle DockableStyle { get; set; }

        /// <summary>
        /// True while this pane is the selected tab of its DocumentPane.
        /// </summary>
        public bool IsActiveContent
        {
            get { return IsSelected; }
        }

        /// <summary>
        /// Returns false when a Closing handler cancelled.
        /// </summary>
        public bool Close()
        {
            CancelEventArgs args = new CancelEventArgs();
            Closing?.Invoke(this, args);
            if (args.Cancel)
            {
                return false;
            }

            ItemsControl.ItemsControlFromItemContainer(this)?.Items.Remove(this);
            return true;
        }
    }

    /// <summary>
    /// Holds the panes (Items) and the selected one (SelectedIndex, SelectedItem).
    /// </summary>
    public class DocumentPane : TabControl
    {
    }

    /// <summary>
    /// Hosts the DocumentPane as its Content.
    /// </summary>
    public class DockingManager : ContentControl
    {
    }
}
