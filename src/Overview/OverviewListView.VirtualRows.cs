/*
 * Keeps a virtualized list in which each VirtualRow stores its layout and build delegates, and
 * only gets a Unity view when a budgeted build pass reaches it. A view is created in one step and
 * may then finish over several budgeted layer steps; afterwards it is wired for explicit gamepad
 * navigation. A row whose data stamp has changed is released and rebuilt. Focus is saved as a row
 * key plus a column. If the target row is not yet fully built, the move is parked in _layerFocus
 * and completed once the row's layers finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview;

internal sealed partial class OverviewListView : IDisposable
{
	private void Reset() => _warmAfter = Time.unscaledTime + .25f;
	private bool LayersReady() => !_authorMode;
	private static void Append(string text, ref Tip tip)
	{
		// Text that is only whitespace is dropped; otherwise only leading newlines are removed, so
		// "\n  abc" is stored as "  abc".
		if (text.Trim().Length > 0) tip.lines.Add(text.TrimStart('\n'));
	}
	/// <summary>
	/// ToHtmlStringRGB gives six hex digits, so the color's alpha is ignored in the square's color
	/// tag.
	/// </summary>
	private static void Entry(Color color, string text, ref ModGuide guide) =>
		guide.lines.Add("<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">■</color> " + text);
	/// <summary>
	/// Y, Height and Width place the row in content space, and View is null whenever the row is not
	/// resident.
	/// </summary>
	private sealed class VirtualRow
	{
		internal string Key = "";
		internal string Name = "";
		internal float Y, Height, Width;
		internal OverviewMod Mod;
		internal Action<RectTransform> Bind;
		internal Func<RectTransform, IEnumerator> BuildLayers;
		internal IEnumerator Layers;
		internal RectTransform View;
		internal string DisplayStamp = "";
		/// <summary>
		/// -1 marks that no stamp has been cached yet; CachedStamp is reused only while
		/// StampRevision equals _rowDataRevision.
		/// </summary>
		internal long StampRevision = -1;
		internal string CachedStamp = "";
		/// <summary>
		/// The lease is bound to Key when a view is built and released in ReleaseRow; callbacks
		/// wrapped with its Guard are tied to that binding.
		/// </summary>
		internal readonly RowIdentityLease Lease = new();
	}
	private static readonly Vector3[] FocusCorners = new Vector3[4];
	private void ReleaseRow(VirtualRow row)
	{
		// A pending focus target on this row is dropped so CompleteLayerFocus cannot act on a
		// released row.
		if (_layerFocus?.Owner == row) _layerFocus = null;
		(row.Layers as IDisposable)?.Dispose();
		row.Layers = null;
		var view = row.View;
		if (view == null) return;
		row.Lease.Release();

		// Clearing the selection when it lies inside the view keeps the EventSystem from pointing
		// at an object that is about to be destroyed.
		var selected = EventSystem.current?.currentSelectedGameObject;
		if (selected != null && selected.transform.IsChildOf(view)) EventSystem.current.SetSelectedGameObject(null);
		HideAllHints();

		_dropAreas.Remove(view);
		_dependencyHints.Unbind(view);
		// Every callback on the children is detached, so nothing can run through these closures
		// while the destroy is pending.
		foreach (var interaction in view.GetComponentsInChildren<OverviewRowInteraction>(true))
		{
			interaction.DragStarted = interaction.Dropped = interaction.DragFinished = null;
			interaction.DragStateChanged = null;
			interaction.IsDragging = false;
			interaction.Clicked = null;
			interaction.DragMoved = null;
			interaction.NativeScroll = null;
			interaction.ForwardScroll = null;
		}

		foreach (var target in view.GetComponentsInChildren<OverviewTextClick>(true))
			target.Clicked = null;

		foreach (var trigger in view.GetComponentsInChildren<OverviewHover>(true))
			trigger.Enter = trigger.Exit = null;

		foreach (var focus in view.GetComponentsInChildren<OverviewHotkeyFocus>(true))
			focus.Selected = focus.Deselected = null;

		foreach (var move in view.GetComponentsInChildren<OverviewVirtualMove>(true))
			move.Move = null;

		foreach (var button in view.GetComponentsInChildren<Button>(true))
			button.onClick.RemoveAllListeners();
		foreach (var toggle in view.GetComponentsInChildren<Toggle>(true))
			toggle.onValueChanged.RemoveAllListeners();

		// Destroy is deferred to the end of the frame, so the view is first hidden and moved out
		// of _content so it is not shown or visited in the meantime.
		view.gameObject.SetActive(false);
		view.SetParent(_root, false);
		row.View = null;
		UnityEngine.Object.Destroy(view.gameObject);
	}
	private void RefreshVirtualRows(VirtualRow immediate = null)
	{
		// && binds tighter than ||, so an idle call returns only when there is no resident work,
		// no immediate row and no pending layer focus.
		if (_disposed || !ListVisible || _building || _infrastructureLoading || !_residentPending && immediate == null &&
		    _layerFocus == null) return;
		CaptureBuildOrder();
		// The cursor is not advanced when a build runs out of budget, so the next call resumes the
		// same row and its layer enumerator.
		while (_buildCursor < _buildOrder.Count)
		{
			if (!BuildResidentRow(_buildOrder[_buildCursor])) break;
			_buildCursor++;
		}
		_residentPending = _buildCursor < _buildOrder.Count;
	}
	private bool BuildResidentRow(VirtualRow row, bool immediate = false)
	{
		// A built row whose stamp no longer matches is torn down here and rebuilt below.
		if (row.View != null && row.DisplayStamp != RowUpdateStamp(row)) ReleaseRow(row);
		if (row.View == null)
		{
			// Only creating the view passes the immediate flag to the budget; each later layer
			// step takes ordinary budget.
			if (!_rowBuildBudget.TryTake(Time.frameCount, Stopwatch.GetTimestamp(), immediate))
				return false;

			var item = OverviewUi.Panel("Row", _content, Color.clear);
			item.name = row.Name;
			item.GetComponent<Image>().color = row.Mod != null && _selected.Contains(row.Mod.Id)
				? ModConfigLook.Surface(new Color(.18f, .34f, .43f, .72f))
				: ModConfigLook.Surface(new Color(.1f, .11f, .13f, .4f));
			OverviewUi.Place(item, 0, row.Y, row.Width, row.Height);
			row.View = item;
			// The lease is bound before Bind runs, so guarded callbacks created while binding
			// belong to this view.
			row.Lease.Bind(row.Key);
			try
			{
				row.Bind(item);
				row.Layers = row.BuildLayers?.Invoke(item);
				// The stamp is taken after binding, so later data changes make it differ and
				// trigger a rebuild.
				row.DisplayStamp = RowUpdateStamp(row);
				if (row.Layers == null)
				{
					WireRowNavigation(row);
					PresentBuiltRow(row);
					CompleteLayerFocus(row);
				}
			}
			catch
			{
				// A partly bound view is released before rethrowing, leaving the row non-resident.
				ReleaseRow(row);
				throw;
			}
		}

		while (row.Layers != null)
		{
			if (!_rowBuildBudget.TryTake(Time.frameCount, Stopwatch.GetTimestamp()))
				return false;
			try
			{
				// Each MoveNext is one budgeted step; a false result means the layers are done and
				// the row can be finished.
				if (!row.Layers.MoveNext())
				{
					(row.Layers as IDisposable)?.Dispose();
					row.Layers = null;
					WireRowNavigation(row);
					PresentBuiltRow(row);
					CompleteLayerFocus(row);
				}
			}
			catch (Exception ex)
			{
				(row.Layers as IDisposable)?.Dispose();
				// After a layer failure the row keeps what was built, the error is logged and
				// shown through _status, and navigation and focus completion still run.
				row.Layers = null; Plugin.Log.LogError("[概览] 行控件加载失败：" + ex);
				_status(Loc.T("The mod list could not finish refreshing. Please refresh to retry: ", "模组列表刷新未完成，请点击刷新重试：", "模組清單重新整理未完成，請點擊重新整理重試：") + ex.Message);
				WireRowNavigation(row);
				CompleteLayerFocus(row);
			}
		}
		// true lets the caller move the build cursor past this row.
		return true;
	}
	private void WireRowNavigation(VirtualRow row)
	{
		var controls = RowControls(row.View);
		for (var i = 0; i < controls.Length; i++)
		{
			var control = controls[i];
			// The column is assigned only once per control: the control's centre x in row space is
			// matched against _columnStarts, and navigation-group rows put every control in column
			// 1.
			if (control.GetComponent<OverviewRowColumn>() == null)
			{
				var controlRect = (RectTransform)control.transform;
				var cellCenterX = ((RectTransform)row.View.transform)
					.InverseTransformPoint(controlRect.TransformPoint(controlRect.rect.center)).x;
				var column = control.gameObject.AddComponent<OverviewRowColumn>();
				column.Column = IsNavigationGroup(row) ? 1 :
					ListColumnPolicy.FromPosition(cellCenterX, _columnStarts);
			}
			Navigation navigation = control.navigation;
			navigation.mode = Navigation.Mode.Explicit;
			// Up and down are left empty because vertical moves go through OverviewVirtualMove,
			// which can reach rows that have no view yet.
			navigation.selectOnUp = null;
			navigation.selectOnDown = null;
			// Left and right go to the nearest active, interactable neighbour in RowControls
			// order, skipping disabled controls.
			navigation.selectOnLeft = controls.Take(i).LastOrDefault(s => s.IsActive() && s.IsInteractable());
			navigation.selectOnRight = controls.Skip(i + 1).FirstOrDefault(s => s.IsActive() && s.IsInteractable());
			control.navigation = navigation;
			var move = control.GetComponent<OverviewVirtualMove>() ?? control.gameObject.AddComponent<OverviewVirtualMove>();
			move.Move = direction =>
			{
				if (!TryReturnFocusToView(row, control))
					MoveVirtualFocus(row, control, direction);
			};
			move.Sideways = () => TryReturnFocusToView(row, control);
			var hotkeyFocus = control.GetComponent<OverviewHotkeyFocus>() ??
				control.gameObject.AddComponent<OverviewHotkeyFocus>();
			GamepadSupport.MarkSelectable(control.gameObject);
			var view = row.View;
			hotkeyFocus.Selected += () => SetRowFocusGlow(view, true);
			hotkeyFocus.Deselected += () => SetRowFocusGlow(view, false);
			hotkeyFocus.Selected += () =>
			{
				// A column chosen by SelectColumn is not recorded; only a direct selection updates
				// the preferred column and forgets the saved scroll.
				if (!_selectingColumn)
				{
					_preferredColumn = ColumnOf(view, control);
					_verticalScrollBeforeMove = null;
				}
			};
			hotkeyFocus.Selected += row.Lease.Guard(() =>
			{
				var target = VirtualRowRange.ScrollTo(row.Y, row.Height, _content.anchoredPosition.y,
					_viewport.rect.height);
				// The 0.1 threshold avoids a refresh when the row is already fully visible.
				if (Mathf.Abs(target - _content.anchoredPosition.y) > .1f)
				{
					var pos = _content.anchoredPosition; pos.y = target; _content.anchoredPosition = pos;
					RefreshVirtualRows();
				}
			});
		}
	}
	private void RefreshRowData()
	{
		// Bumping the revision makes every row's cached stamp stale at once.
		_rowDataRevision++;
		_componentUpdateStamps.Clear();
	}

	private string RowUpdateStamp(VirtualRow row)
	{
		// A mod row's stamp joins its displayed fields with tabs; for example, changing
		// TargetEnabled from False to True changes the string, so DisplayStamp no longer matches
		// and the row is rebuilt.
		if (row.StampRevision == _rowDataRevision) return row.CachedStamp;
		var mod = row.Mod;
		string stamp;
		// For a row without a mod, a key missing from _componentUpdateStamps gives an empty stamp.
		if (mod == null) stamp = _componentUpdateStamps.TryGetValue(row.Key, out var value) ? value : "";
		else stamp = string.Join("\t", mod.DisplayVersion, mod.Author, mod.HomepageUrl, mod.TargetEnabled,
			mod.Loaded, mod.IdentityConflict);
		row.CachedStamp = stamp;
		row.StampRevision = _rowDataRevision;
		return stamp;
	}
	private void RefreshUpdateRows()
	{
		if (_infrastructureLoading) return;
		// Stamps are marked stale even when the list is closed or building; only the rebuild is
		// skipped.
		RefreshRowData();
		if (!_opened || _building) return;
		var focus = CaptureRowFocus();
		foreach (var row in _virtualRows)
			if (row.View != null && row.DisplayStamp != RowUpdateStamp(row)) ReleaseRow(row);
		// Starting the cursor at 0 makes the pass revisit every row; rows that are built and
		// unchanged return true without using budget.
		_buildCursor = 0;
		_residentPending = true;
		RefreshVirtualRows();
		RestoreRowFocus(focus);
	}
	private (string Key, int Column)? CaptureRowFocus()
	{
		var selected = EventSystem.current?.currentSelectedGameObject;
		if (selected == null) return null;
		foreach (var row in _virtualRows)
		{
			if (row.View == null || !selected.transform.IsChildOf(row.View)) continue;
			RowControls(row.View);
			// Navigation-group rows report the remembered column instead of their own column 1.
			return (row.Key, IsNavigationGroup(row) && _preferredColumn is int preferred ? preferred :
				ColumnOf(row.View, selected.GetComponent<Selectable>()));
		}
		return null;
	}
	private void RestoreRowFocus((string Key, int Column)? focus)
	{
		// Focus is not restored while a modal is open.
		if (focus == null || EventSystem.current == null || OverviewUi.HasModal) return;
		var target = _virtualRows.Find(r => r.Key == focus.Value.Key);
		if (target == null) return;
		ScrollToVirtualRow(target);
		// A row that is still missing or has unfinished layers gets its focus through _layerFocus
		// with no direction, after its build completes.
		if (target.View == null || target.Layers != null)
		{
			_layerMoveDirection = MoveDirection.None;
			_layerFocus = (target, focus.Value.Column, EventSystem.current.currentSelectedGameObject);
			return;
		}

		var controls = target.View == null ? null : RowControls(target.View);
		if (controls == null || controls.Length == 0) return;
		var desired = ColumnTarget(target, focus.Value.Column);
		if (desired != null) SelectColumn(desired, focus.Value.Column);
	}
	private void ScrollToVirtualRow(VirtualRow row)
	{
		var pos = _content.anchoredPosition;
		pos.y = VirtualRowRange.ScrollTo(row.Y, row.Height, pos.y, _viewport.rect.height);
		_content.anchoredPosition = pos;
		// Passing the row as immediate makes the refresh run even when no other build work is
		// pending.
		RefreshVirtualRows(row);
	}
	private void MoveVirtualFocus(VirtualRow row, Selectable source, MoveDirection direction)
	{
		switch (direction)
		{
		// Only vertical moves are handled here; horizontal moves use the explicit left and right
		// links.
		case MoveDirection.Up:
		case MoveDirection.Down:
			var column = IsNavigationGroup(row) && _preferredColumn is int preferred ? preferred :
				ColumnOf(row.View, source);
			MoveVirtualColumn(row, source.gameObject, column, direction);
			break;
		}
	}
	private void MoveVirtualColumn(VirtualRow row, GameObject sourceObject, int column, MoveDirection direction)
	{
		_preferredColumn = column;
		// The scroll position before the first move of a sequence is saved once and kept until a
		// selection or restore clears it.
		var currentScroll = _verticalScrollBeforeMove ?? (_verticalScrollBeforeMove = _content.anchoredPosition.y).Value;
		var index = _virtualRows.IndexOf(row);
		var step = direction == MoveDirection.Down ? 1 : -1;
		for (var next = VirtualRowRange.Next(index, step, _virtualRows.Count); next >= 0;
		     next = VirtualRowRange.Next(next, step, _virtualRows.Count))
		{
			var candidate = _virtualRows[next];
			ScrollToVirtualRow(candidate);
			// An unbuilt or still-loading candidate takes over the move through _layerFocus, with
			// the direction kept for CompleteLayerFocus.
			if (candidate.View == null || candidate.Layers != null)
			{
				_layerMoveDirection = direction;
				_layerFocus = (candidate, column, sourceObject);
				return;
			}

			// Rows that have no control in the column are passed over and the walk goes on.
			var target = ColumnTarget(candidate, column);
			if (target != null)
			{
				SelectColumn(target, column);
				return;
			}
		}

		// When no row can take the move, the scroll position from before the sequence is restored.
		if (_verticalScrollBeforeMove is float preferredVertical)
		{
			var pos = _content.anchoredPosition; pos.y = preferredVertical; _content.anchoredPosition = pos;
			_verticalScrollBeforeMove = null;
			RefreshVirtualRows();
		}
		if (direction == MoveDirection.Up)
		{
			// Above the first row, focus goes to the header or tools: header controls come first,
			// then the one nearest the source in x. For example, with the source at x 300, a
			// header control at 280 wins over one at 100.
			var topColumn = _header.GetComponentsInChildren<Selectable>(false)
				.Concat(_tools.GetComponentsInChildren<Selectable>(false))
				.Where(s => s.IsActive() && s.IsInteractable() && s.navigation.mode != Navigation.Mode.None)
				.OrderBy(s => s.transform.IsChildOf(_header) ? 0 : 1)
				.ThenBy(s => Mathf.Abs(s.transform.position.x - (sourceObject != null ? sourceObject.transform.position.x : 0)))
				.FirstOrDefault();
			if (topColumn != null)
			{
				_content.anchoredPosition = new(_content.anchoredPosition.x, 0);
				RefreshVirtualRows();
				EventSystem.current?.SetSelectedGameObject(topColumn.gameObject);
			}
		}
	}
}
