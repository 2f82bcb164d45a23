/*
 * Private nested types for the window: enums naming a live-edit source, a step's progress state
 * and the kind of busy overlay, plus a cell holder and plain structs laid out like the Win32
 * POINT, RECT, MINMAXINFO and MONITORINFO records.
 */
using System;
using System.Windows;

namespace PelveRio.ParaFlow.UI
{
    public partial class ParamSyncWindow : Window
    {

        private enum LiveEditSource
        {
            None,
            Categories,
            Schedules
        }

        /// <summary>
        /// Five POINT fields in the Win32 MINMAXINFO order; reordering them would shift every field
        /// if the struct is marshalled.
        /// </summary>
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        private struct POINT
        {
            public int x;
            public int y;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private struct MONITORINFO
        {
            /// <summary>
            /// Win32 requires cbSize to hold the struct's byte size, for example from
            /// Marshal.SizeOf, before GetMonitorInfo fills the rest.
            /// </summary>
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        private enum StepState { Pending, Active, Done }

        private enum OverlayKind
        {
            None,
            Importing,
            Exporting,
            Applying
        }

        private struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        /// <summary>
        /// A string, a number and a date are held side by side, with an int Kind stored next to
        /// them.
        /// </summary>
        private struct CellContent
        {
            public int Kind;
            public string S;
            public double Num;
            public DateTime Dt;
        }
    }

}
