/*
 * Small AutoCAD database helpers for tools. One converts a hexadecimal handle string into an
 * ObjectId. One opens model space through the caller's transaction. One reads an object's handle
 * as text.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace PelveRio.AcadConnector.Tools;

internal static class AcadToolHelpers
{
	public static ObjectId ResolveHandle(Database db, string handleHex)
	{
		if (!(db == null) && !string.IsNullOrWhiteSpace(handleHex))
		{
			try
			{
				// The string is parsed as base 16, so "1A3" becomes 419. Any exception from
				// parsing or from the lookup lands in the catch and yields ObjectId.Null, so
				// callers test for Null instead of catching.
				long value = Convert.ToInt64(handleHex.Trim(), 16);
				return db.GetObjectId(false, new Handle(value), 0);
			}
			catch
			{
				return ObjectId.Null;
			}
		}
		return ObjectId.Null;
	}

	public static BlockTableRecord ModelSpace(Transaction tr, Database db, bool forWrite)
	{
		// Both objects are opened through tr, so they are valid only while that transaction is
		// open. The block table stays read-only because only the model space record is opened for
		// write, and only when forWrite is set.
		BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
		return (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], forWrite ? OpenMode.ForWrite : OpenMode.ForRead);
	}

	public static string HandleOf(DBObject obj)
	{
		if (!(obj == null))
		{
			return obj.Handle.ToString();
		}
		return null;
	}
}
