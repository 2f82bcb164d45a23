/*
 * Holds the counts and messages of one import run, and defines an exception type that carries a
 * message together with the underlying cause.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using PelveRio.Core.Utils;
using DialogResult = System.Windows.Forms.DialogResult;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace PelveRio.ParaFlow.Excel
{
    public class ImportResult
    {
        public int TotalRows { get; set; }
        public int ChangedRows { get; set; }
        public int FailedRows { get; set; }
        public int ChangedCells { get; set; }

        public int SilentlySkippedMissingParams { get; set; }
        public int ReadOnlySkipped { get; set; }
        public int UnfixableSkipped { get; set; }

        /// <summary>
        /// Both collections start empty, so messages and references can be added without a null
        /// check.
        /// </summary>
        public List<string> Errors { get; set; } = new();
        /// <summary>
        /// The set ignores case, so references that differ only in letter case are recorded once.
        /// </summary>
        public HashSet<string> MissingReferences { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public class ExcelFileLockedException : Exception
    {
        public ExcelFileLockedException(string message, Exception inner) : base(message, inner) { }
    }
}
