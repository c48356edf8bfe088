/*
 * Builds the viewport control strip and routes mouse input to the active tool. BuildViewStrip
 * moves the snap step box out of its original row and into a new strip, next to new toggles that
 * set display properties on _gl. It ends by calling UpdateSnap so that the gizmo's snap step
 * matches the Snap toggle. The three pointer handlers share fields such as _downX, _toolMoved,
 * _bodyClick, _marqueeFrom and _dragNode: a press picks one mode by priority and records state,
 * and move and release read that state to continue or finish the same gesture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace lorveTra;

public partial class MainWindow : Window
{
	// ---- snap / grid ----
	private void Snap_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
	{
		// Any change of step re-derives the gizmo step; UpdateSnap ignores calls made before the
		// strip is built.
		UpdateSnap();
	}

	private void GridSize_Changed(System.Windows.Controls.ComboBox box)
	{
		// Reads the int tag that BuildViewStrip puts on each item; no selection or a tag of
		// another type changes nothing.
		if (box.SelectedItem is not System.Windows.Controls.ComboBoxItem item
			|| item.Tag is not int side)
		{
			return;
		}
		_gl.SetGridSize(side);
		_settings.GridSize = side;
		// A failed save is reported, but the new size stays applied to the view and to the
		// settings object.
		try { _settings.Save(); }
		catch (Exception ex) { Fail("Could not save settings", ex); }
	}

	private float SelectedStep()
	{
		// Tags are the strings from AppSettings.SnapSteps, parsed with the invariant culture so a
		// decimal point means the same under every locale; with nothing selected the step is 1.
		if (SnapBox.SelectedItem is System.Windows.Controls.ComboBoxItem item
			&& item.Tag is string text)
		{
			return float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
		}
		return 1f;
	}

	private void UpdateSnap()
	{
		// Returns quietly while either object is still null, so selection events that arrive
		// before setup do nothing.
		if (_gizmo == null || _snapOnBtn == null)
		{
			return;
		}
		// A step of 0 turns snapping off: with Snap checked and "0.5 mm" selected the gizmo gets
		// 0.5, and with Snap unchecked it gets 0 whatever the box shows.
		_gizmo.SnapStep = _snapOnBtn.IsChecked == true ? SelectedStep() : 0f;
	}

	/// <summary>Moves the view style checks into the main Window bar.</summary>
	private void BuildViewStrip()
	{
		// Lift the snap check and step up into the strip so every
		// viewport control sits on one line.
		System.Windows.Controls.Panel snapRow = (System.Windows.Controls.Panel)SnapBox.Parent;
		// The casts expect SnapBox to sit in a panel that itself sits in a panel, and they throw
		// otherwise.
		System.Windows.Controls.Panel bar = (System.Windows.Controls.Panel)snapRow.Parent;
		int at = bar.Children.IndexOf(snapRow);
		snapRow.Children.Remove(SnapBox);
		// Removes the emptied snap row, then the sibling just before it, which keeps index at - 1
		// after the first removal.
		bar.Children.RemoveAt(at);
		bar.Children.RemoveAt(at - 1);

		ToggleButton gridBtn = new ToggleButton { Content = "Grid", IsChecked = true,
			Width = 56, ToolTip = "Show or hide the ground grid" };
		// Only Click pushes the state to the GL, so the checked start value is not sent here.
		gridBtn.Click += (_, _) => _gl.ShowGrid = gridBtn.IsChecked == true;

		System.Windows.Controls.ComboBox gridSize = new System.Windows.Controls.ComboBox
		{
			Width = 80, Margin = new Thickness(6, 0, 0, 0),
			ToolTip = "Width of the ground grid",
		};
		foreach (int side in AppSettings.GridSizes)
		{
			gridSize.Items.Add(new System.Windows.Controls.ComboBoxItem
			{
				Content = side + " mm", Tag = side,
			});
		}
		// A saved size missing from the list gives -1, which leaves the box with no selection.
		gridSize.SelectedIndex = Array.IndexOf(AppSettings.GridSizes, _settings.GridSize);
		// The handler is attached after the initial selection, so that selection does not trigger
		// a settings save.
		gridSize.SelectionChanged += (_, _) => GridSize_Changed(gridSize);
		_gridSizeBox = gridSize;
		// Applies the saved size even when the box could not show it.
		_gl.SetGridSize(_settings.GridSize);

		_snapOnBtn = new ToggleButton { Content = "Snap", IsChecked = true,
			Width = 56, Margin = new Thickness(6, 2, 2, 2),
			ToolTip = "Snap moves and drags to the selected step" };
		_snapOnBtn.Click += (_, _) => UpdateSnap();

		System.Windows.Controls.CheckBox wireBox = new System.Windows.Controls.CheckBox
		{
			Content = "Wireframe", VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(10, 0, 0, 0), ToolTip = "Draw meshes as wire edges",
		};
		wireBox.Click += (_, _) => _gl.Wireframe = wireBox.IsChecked == true;
		System.Windows.Controls.CheckBox transBox = new System.Windows.Controls.CheckBox
		{
			Content = "Transparent", VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(10, 0, 0, 0), ToolTip = "Draw meshes see-through",
		};
		// Edges and the opacity slider start collapsed and appear only while Transparent is
		// checked.
		System.Windows.Controls.CheckBox edgesBox = new System.Windows.Controls.CheckBox
		{
			Content = "Edges", IsChecked = true, VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(10, 0, 0, 0), Visibility = Visibility.Collapsed,
			ToolTip = "Outline the sharp edges of see-through shapes",
		};
		edgesBox.Click += (_, _) => _gl.ShowEdges = edgesBox.IsChecked == true;
		System.Windows.Controls.Slider opacity = new System.Windows.Controls.Slider
		{
			Minimum = 5, Maximum = 100, Value = _gl.TransparentOpacity * 100, Width = 80,
			Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
			Visibility = Visibility.Collapsed, ToolTip = "Opacity of see-through shapes",
		};
		// The slider works in percent and the GL in a fraction, so a slider value of 40 sets 0.4.
		// Its start value is the GL opacity times 100.
		opacity.ValueChanged += (_, e) =>
			_gl.TransparentOpacity = (float)(e.NewValue / 100.0);
		transBox.Click += (_, _) =>
		{
			bool on = transBox.IsChecked == true;
			_gl.Transparent = on;
			edgesBox.Visibility = opacity.Visibility =
				on ? Visibility.Visible : Visibility.Collapsed;
		};

		_themeBtn = new System.Windows.Controls.Button
		{
			Margin = new Thickness(10, 0, 0, 0),
			VerticalAlignment = VerticalAlignment.Center,
			ToolTip = "Switch the whole app between dark and light colors",
		};
		_themeBtn.Click += (_, _) =>
		{
			// The flag flips before ApplyTheme runs, so ApplyTheme sees the new choice.
			_darkTheme = !_darkTheme;
			ApplyTheme();
		};

		/* A presentation view: the design stands on a table in front
		 * of a wall, ready for a product photo. */
		ToggleButton presentation = new ToggleButton
		{
			Content = "Presentation", Margin = new Thickness(10, 2, 2, 2),
			ToolTip = "Preview the design on a table for a product photo",
		};
		// The table, wall, texture and photo controls stay hidden until Presentation is checked.
		System.Windows.Controls.Button tableColor = new System.Windows.Controls.Button
		{
			Content = "Table color", Visibility = Visibility.Collapsed,
			ToolTip = "Choose the presentation table color (it tints wood, concrete and marble)",
		};
		System.Windows.Controls.Button wallColor = new System.Windows.Controls.Button
		{
			Content = "Wall color", Visibility = Visibility.Collapsed,
			ToolTip = "Choose the presentation wall color",
		};
		System.Windows.Controls.ComboBox tableTexture = new System.Windows.Controls.ComboBox
		{
			Width = 110, Margin = new Thickness(2), Visibility = Visibility.Collapsed,
			ToolTip = "Table surface texture",
		};
		foreach (string label in new[] { "Solid", "Wood grain", "Concrete", "Marble", "Image file..." })
		{
			tableTexture.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = label });
		}
		// Index 1 is "Wood grain". The wood material is set explicitly because the
		// SelectionChanged handler is attached only afterwards and does not see this first choice.
		tableTexture.SelectedIndex = 1;
		_gl.SetTableMaterial(TableMaterial.Wood, null);
		// The box is passed as a whole, and its item positions follow the label order above.
		tableTexture.SelectionChanged += (_, _) => TableTexture_Changed(tableTexture);
		System.Windows.Controls.Button savePhoto = new System.Windows.Controls.Button
		{
			Content = "Save photo", Visibility = Visibility.Collapsed,
			ToolTip = "Save the viewport as a PNG image",
		};
		presentation.Click += (_, _) =>
		{
			bool on = presentation.IsChecked == true;
			_gl.SetPresentationMode(on);
			tableColor.Visibility = wallColor.Visibility =
				tableTexture.Visibility = savePhoto.Visibility =
				on ? Visibility.Visible : Visibility.Collapsed;
		};
		tableColor.Click += (_, _) => PickTableColor();
		wallColor.Click += (_, _) => PickWallColor();
		savePhoto.Click += (_, _) => SavePresentationPhoto();

		// The snap step box follows the grid buttons, same line.
		SnapBox.Width = 80;
		SnapBox.Margin = new Thickness(6, 0, 0, 0);
		SnapBox.ToolTip = "Snap step";
		// Drops any items the box already had and refills it with string-tagged items that
		// SelectedStep can parse.
		SnapBox.Items.Clear();
		foreach (string step in AppSettings.SnapSteps)
		{
			SnapBox.Items.Add(new System.Windows.Controls.ComboBoxItem
			{
				Content = step + " mm", Tag = step,
			});
		}
		// A saved step not in the list gives -1, and SelectedStep then falls back to 1.
		SnapBox.SelectedIndex = Array.IndexOf(AppSettings.SnapSteps, _settings.SnapStep);

		System.Windows.Controls.WrapPanel checks = new System.Windows.Controls.WrapPanel
		{
			HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Center,
		};
		// The order of adding sets the left-to-right order inside the right-aligned wrap panel.
		checks.Children.Add(gridBtn);
		checks.Children.Add(gridSize);
		checks.Children.Add(_snapOnBtn);
		checks.Children.Add(SnapBox);
		checks.Children.Add(wireBox);
		checks.Children.Add(transBox);
		checks.Children.Add(opacity);
		checks.Children.Add(edgesBox);
		checks.Children.Add(presentation);
		checks.Children.Add(tableColor);
		checks.Children.Add(tableTexture);
		checks.Children.Add(wallColor);
		checks.Children.Add(savePhoto);
		checks.Children.Add(_themeBtn);

		// The frame color legend, with the viewports along its right.
		System.Windows.Controls.DockPanel row = new System.Windows.Controls.DockPanel
		{
			LastChildFill = true,
		};
		System.Windows.Controls.StackPanel legend = BuildFrameLegend();
		// The legend docks left, and checks, as the last child, fills the rest of the row.
		System.Windows.Controls.DockPanel.SetDock(legend, System.Windows.Controls.Dock.Left);
		row.Children.Add(legend);
		row.Children.Add(checks);
		ViewStrip.Child = row;
		// Now that _snapOnBtn exists, the gizmo step is synced to the Snap toggle and the selected
		// step.
		UpdateSnap();
	}

	/// <summary>The frame color legend: one swatch and label per outline color.</summary>
	private System.Windows.Controls.StackPanel BuildFrameLegend()
	{
		System.Windows.Controls.StackPanel legend = new System.Windows.Controls.StackPanel
		{
			Orientation = System.Windows.Controls.Orientation.Horizontal,
			VerticalAlignment = VerticalAlignment.Center,
		};
		legend.Children.Add(new System.Windows.Controls.TextBlock
		{
			Text = "Frame:", FontSize = 11,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0, 0, 8, 0),
		});
		// Each legend entry uses the same color constant that SelectionTool uses to draw that kind
		// of frame.
		AddLegendItem(legend, SelectionTool.FrameColor, "Single", "A single shape");
		AddLegendItem(legend, SelectionTool.GroupRootColor, "Group", "A group of shapes");
		AddLegendItem(legend, SelectionTool.JoinedFrameColor, "Joined",
			"A joined or boolean result (Join, Union, Subtract, Intersect)");
		AddLegendItem(legend, SelectionTool.MultiFrameColor, "Multiple", "More than one object selected");
		return legend;
	}

	private static void AddLegendItem(System.Windows.Controls.Panel panel,
		System.Numerics.Vector3 color, string label, string tip)
	{
		// Color components in 0..1 become bytes by scaling and truncating, so 0.5 gives 127.
		System.Windows.Controls.Border swatch = new System.Windows.Controls.Border
		{
			Width = 10, Height = 10, CornerRadius = new CornerRadius(2),
			Margin = new Thickness(0, 0, 4, 0),
			VerticalAlignment = VerticalAlignment.Center,
			Background = new System.Windows.Media.SolidColorBrush(
				System.Windows.Media.Color.FromRgb(
					(byte)(color.X * 255), (byte)(color.Y * 255), (byte)(color.Z * 255))),
		};
		System.Windows.Controls.StackPanel item = new System.Windows.Controls.StackPanel
		{
			Orientation = System.Windows.Controls.Orientation.Horizontal,
			Margin = new Thickness(0, 0, 10, 0),
			ToolTip = tip,
		};
		item.Children.Add(swatch);
		item.Children.Add(new System.Windows.Controls.TextBlock
		{
			Text = label, FontSize = 11,
			VerticalAlignment = VerticalAlignment.Center,
		});
		panel.Children.Add(item);
	}

	private void OnWindowClosed(object sender, EventArgs e)
	{
		// The license manager is shut down first, then the tool overlays and popups are closed,
		// and last the whole application is shut down, not just this window.
		LicenseManager.Shutdown();
		if (_rulerOn)
		{
			SetRuler(false);
		}
		if (_busyPopup != null)
		{
			_busyPopup.IsOpen = false;
		}
		if (_drawHelp != null)
		{
			_drawHelp.IsOpen = false;
		}
		ClearRulerMeasure();
		System.Windows.Application.Current.Shutdown();
	}

	// ---- toolbar wiring ----

	private void OnPointerDown(int x, int y)
	{
		// Modes are checked in priority order, and the first one that claims the press returns. A
		// press that only closed a dropdown sets a flag so that its release is swallowed too.
		if (CloseOpenDropdowns())
		{
			// This click only closed a dropdown list, not start work.
			_dropdownSwallowUp = true;
			return;
		}
		// Per-press state is reset here so that a _bodyClick or _toolMoved left from an earlier
		// press cannot affect this release.
		Ray ray = _gl.ScreenRay(x, y);
		_downX = x;
		_downY = y;
		_toolMoved = false;
		_bodyClick = null;
		if (_eyeOn)
		{
			// When the eyedropper flag is on but the eyedropper is not active, the press turns it
			// off and then continues as an ordinary click.
			if (EyedropperActive)
			{
				EyedropperDown(ray);
				return;
			}
			SetEyedropper(false);
		}
		if (_rulerOn)
		{
			RulerDown(ray);
			return;
		}
		if (_magnetOn)
		{
			MagnetDown(ray);
			return;
		}
		if (_planePicking)
		{
			// While sculpting, the press ends plane picking and falls through to sculpting below;
			// otherwise it picks a plane and stops.
			if (Sculpting)
			{
				// A side is already picked, so sculpting works again.
				SetPlanePicking(false);
			}
			else
			{
				PickPlane(ray);
				return;
			}
		}
		if (IsDrawing)
		{
			DrawDown(ray, x, y);
			return;
		}
		if (EdgeDown(x, y))
		{
			return;
		}

		/* The tool handles drag first, then the gizmo. Both claim a
		 * pixel only when a handle, arrow, plane or ring is under it. */
		if (SelectToolActive)
		{
			List<SceneNode> selectedNodes = _scene.SelectedRoots();
			// Handles are laid out for the current selection and camera before the hit test, so
			// the test matches what is on screen.
			_tool.Layout(selectedNodes, _gl.CameraPosition);
			Handle toolHandle = _tool.HitTest(ray);
			if (toolHandle != null
				&& _tool.BeginHandle(toolHandle, selectedNodes, ray, _gl.CameraPosition))
			{
				return;
			}
		}

		if (_gizmo.Active)
		{
			SceneNode selected = _gizmo.Node;
			if (selected != null)
			{
				int handle = _gizmo.HitTest(ray, _gl.CameraDistance);
				// HitTest gives -1 when no handle is under the pointer, and Begin can still refuse
				// the drag.
				if (handle >= 0 && _gizmo.Begin(handle, ray, _gl.CameraDistance))
				{
					_dragNode = selected;
					// The start transform and the extras are kept so that OnPointerUp can record a
					// single undo step that covers every dragged shape.
					_dragStart = Xform.From(selected);
					// Group or multi selection drags every shape along.
					_dragExtras = _gizmo.ExtraStarts.ToList();
					return;
				}
			}
		}

		// Box painting starts a paint marquee rather than painting at the point; OnPointerUp
		// passes the finished rectangle to BoxPaintInRect.
		if (Painting && BoxOn)
		{
			/* Texture boxes on the ground paint by dragging a
			 * rectangle over what they should cover. */
			_marqueeFrom = (x, y);
			_marqueeAdd = false;
			_marqueeDrawn = false;
			_marqueeIsPaint = true;
		}
		else if (Painting)
		{
			PaintDown(ray);
		}
		else if (Sculpting)
		{
			SculptDown(ray, x, y);
		}
		else
		{
			Hit hit = _scene.Raycast(ray);
			if (hit == null)
			{
				/* A press and drag on empty space draws a rubber-band
				 * box to select what it crosses. A plain click (released
				 * without moving) still just clears the selection. */
				_marqueeFrom = (x, y);
				_marqueeAdd = GlHost.ShiftDown;
				_marqueeDrawn = false;
				_marqueeIsPaint = false;
				// A press on empty space without shift clears the selection at once; with shift
				// the selection is kept so the box adds to it.
				if (!_marqueeAdd)
				{
					_scene.Selected = null;
				}
			}
			else
			{
				SceneNode picked = _scene.TopLevel(hit.Node);
				// Side picking records the hit mesh, its version and the triangle, then falls
				// through to normal selection.
				if (TexPicking)
				{
					EditMesh hitMesh = hit.Node.Mesh;
					if (hitMesh != null)
					{
						_pickedNode = hit.Node;
						_pickedMesh = hitMesh;
						_pickedVersion = hitMesh.Version;
						_pickedTri = hit.Triangle;
						UpdateTexHint();
						Info("Side picked. Click Apply texture.");
					}
				}
				bool additive = GlHost.ShiftDown;
				if (!SelectToolActive)
				{
					// The resize gizmo tool keeps the old click-to-select,
					// with shift adding to the selection.
					if (additive)
					{
						_scene.ToggleSelection(picked);
					}
					else
					{
						_scene.Selected = picked;
					}
					return;
				}
				/* Clicking a shape under the frame drags it around; a
				 * shape already selected is kept, otherwise it becomes
				 * the whole selection. Released without moving, the
				 * click just selects it, so a grabbed shape can still
				 * be deselected from a multi selection. */
				bool wasSelected = _scene.Selection.Contains(picked);
				// An unselected shape is added with shift or replaces the selection without it; an
				// already selected shape is left alone until release.
				if (!wasSelected)
				{
					if (additive)
					{
						_scene.ToggleSelection(picked);
					}
					else
					{
						_scene.Selected = picked;
					}
				}
				// Contains guards the case where the toggle left the shape unselected. If
				// BeginMove refuses, no _bodyClick is recorded and the release does nothing
				// special.
				if (_scene.Selection.Contains(picked)
					&& _tool.BeginMove(_scene.SelectedRoots(), hit.WorldPoint))
				{
					_bodyClick = (picked, wasSelected, additive);
				}
			}
		}
	}

	private void OnPointerMove(int x, int y, bool leftDown)
	{
		Ray ray = _gl.ScreenRay(x, y);
		// Unlike the press, only an active eyedropper takes moves, and magnet mode ignores them
		// completely.
		if (EyedropperActive)
		{
			EyedropperMove(ray);
			return;
		}
		if (_rulerOn)
		{
			RulerMove(ray);
			return;
		}
		if (_magnetOn)
		{
			return;
		}
		if (_planePicking)
		{
			// Hover marks the side that would be picked under the cursor.
			UpdatePlaneHover(ray);
			return;
		}
		if (IsDrawing)
		{
			DrawMove(ray, x, y, leftDown);
			return;
		}
		if (EdgeMove(x, y))
		{
			return;
		}
		if (_tool.Dragging)
		{
			/* A click that barely moved still ends as a selection, so
			 * the press cannot nudge a shape a fraction of a pixel. */
			if (!_toolMoved && System.Math.Abs(x - _downX) + System.Math.Abs(y - _downY) <= 3)
			{
				return;
			}
			_toolMoved = true;
			// The gizmo snap step is passed along, and 0 means no snapping.
			_tool.Drag(ray, GlHost.ShiftDown, _gizmo.SnapStep);
			RefreshProps();
			// Show the root being dragged, its handle is what is reported.
			(SceneNode Node, Xform Start) root = _tool.Starts.FirstOrDefault(
				s => s.Node == _scene.Selected);
			PreviewSize(root.Node, root.Start.Scale);
			return;
		}
		if (_gizmo.Dragging)
		{
			_gizmo.Update(ray);
			RefreshProps();
			PreviewSize(_dragNode, _dragStart.Scale);
			return;
		}
		if (_marqueeFrom is (int bx, int by))
		{
			// The rubber band appears only after the same more-than-3-pixel movement, so a release
			// before that still counts as a plain click.
			if (!_marqueeDrawn
				&& System.Math.Abs(x - bx) + System.Math.Abs(y - by) <= 3)
			{
				return;
			}
			_marqueeDrawn = true;
			_gl.Marquee = (bx, by, x, y);
			return;
		}
		if (Painting)
		{
			PaintMove(ray, leftDown);
			return;
		}
		if (Sculpting)
		{
			SculptMove(ray, x, y, leftDown);
			return;
		}
		// With no button held, moves only update the hover highlights; the tool's highlight is
		// cleared when the select tool is off.
		if (!leftDown)
		{
			_gizmo.Hot = _gizmo.HitTest(ray, _gl.CameraDistance);
			_tool.SetHot(SelectToolActive ? _tool.HitTest(ray) : null);
		}
	}

	private void OnPointerUp(int x, int y)
	{
		// Each swallow flag uses up exactly one release, the one that matches the press that set
		// it.
		if (_dropdownSwallowUp)
		{
			_dropdownSwallowUp = false;
			return;
		}
		if (_eyeSwallowUp)
		{
			_eyeSwallowUp = false;
			return;
		}
		// The ruler and the magnet finish their work on the press, so a release does nothing for
		// them.
		if (_rulerOn || _magnetOn)
		{
			return;
		}
		if (IsDrawing)
		{
			_drawDrag = null;
			return;
		}
		if (_edgeOp != null)
		{
			return;
		}
		if (_tool.Dragging)
		{
			_tool.End();
			// A moved drag ends the size preview and records one undo entry, labeled by the tool,
			// with the start transform of every shape.
			if (_toolMoved)
			{
				EndPreview();
				PushTransforms(_tool.Label, _tool.Starts);
				RefreshParams();
			}
			else if (_bodyClick is (SceneNode shape, bool wasSelected, bool additive))
			{
				// A press without movement is a selection, not an edit.
				if (wasSelected)
				{
					if (additive)
					{
						_scene.ToggleSelection(shape);
					}
					else
					{
						_scene.Selected = shape;
					}
				}
			}
			_bodyClick = null;
			_toolMoved = false;
			return;
		}
		if (_gizmo.Dragging)
		{
			_gizmo.End();
			EndPreview();
			if (_dragNode is SceneNode grabbed)
			{
				// The grabbed node comes first, followed by the extras, all with the transforms
				// they had when the press began; the mode name labels the entry.
				List<(SceneNode Node, Xform Start)> all = new List<(SceneNode, Xform)>
				{
					(grabbed, _dragStart),
				};
				all.AddRange(_dragExtras);
				PushTransforms(_gizmo.Mode.ToString(), all);
			}
			// Runs even when no node was recorded for the drag.
			RefreshParams(); // sizes were changed by dragging
			_dragNode = null;
			return;
		}
		if (_marqueeFrom is (int sx, int sy))
		{
			// The paint flag is read before the reset because the branch below needs it.
			bool paintMarquee = _marqueeIsPaint;
			_marqueeFrom = null;
			_marqueeIsPaint = false;
			_gl.Marquee = null;
			if (_marqueeDrawn)
			{
				if (paintMarquee)
				{
					BoxPaintInRect(sx, sy, x, y);
				}
				else
				{
					// Shift as it was at press time decides whether the box adds to the selection
					// or replaces it.
					SelectInMarquee(sx, sy, x, y, _marqueeAdd);
				}
			}
			// Not drawn means a plain click, which already cleared the
			// selection when it was pressed.
			_marqueeDrawn = false;
			return;
		}
		if (Painting)
		{
			// Painting and sculpting are checked separately, so both release handlers run if both
			// modes report true.
			PaintUp();
		}
		if (Sculpting)
		{
			SculptUp(x, y);
		}
	}
}
