/*
 * Column bookkeeping for overview rows: a component that stores a row cell's column index, and
 * rules that map a horizontal position to a column and find the enabled slot for a column.
 */
using System.IO.Compression;
using BepInEx.Bootstrap;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview;

internal sealed class OverviewRowColumn : MonoBehaviour
{
	internal int Column;
}
internal static class ListColumnPolicy
{
	internal const int Settings = -2;

	internal const int Home = -3;

	internal const int Folder = -4;

	/// <summary>
	/// starts needs eight ascending boundaries; positions from the second to the fifth boundary map
	/// to the Settings, Home and Folder markers, and the rest map to 0-5.
	/// </summary>
	internal static int FromPosition(float x, float[] starts)
	{
		if (x < starts[0])
		{
			return 0;
		}
		if (x < starts[1])
		{
			return 1;
		}
		if (x < starts[2])
		{
			return Settings;
		}
		if (x < starts[3])
		{
			return Home;
		}
		if (x < starts[4])
		{
			return Folder;
		}
		if (x < starts[5])
		{
			return 2;
		}
		if (x < starts[6])
		{
			return 3;
		}
		if (x < starts[7])
		{
			return 4;
		}
		return 5;
	}

	/// <summary>
	/// Returns the first enabled slot holding preferred; in group mode column 1 falls back to the
	/// first enabled slot; otherwise the result is -1.
	/// </summary>
	internal static int Find(int preferred, int[] columns, bool[] enabled, bool group)
	{
		for (int i = 0; i < columns.Length; i++)
		{
			if (columns[i] == preferred && enabled[i])
			{
				return i;
			}
		}
		if (group && preferred == 1)
		{
			for (int j = 0; j < columns.Length; j++)
			{
				if (enabled[j])
				{
					return j;
				}
			}
		}
		return -1;
	}
}
